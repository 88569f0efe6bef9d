namespace ApplicationCore.Common.Data
{
    /// <summary>
    /// Codes are grouped by their hex high byte: 0x90 general errors, 0x91 defaults, 0x92
    /// authentication, 0x93 validation, 0x94 and 0x95 project messages. The _NNNN names follow the
    /// low byte, for example _2003 = 0x9203.
    /// </summary>
    public enum ResponseCode
    {
        #region Exception
        /// <summary>Exception Occur</summary>
        UnKnown = 0x9000,
        /// <summary>Not Found Exception.</summary>
        NotFound = 0x9001,
        /// <summary>Unauthorized Exception.</summary>
        UnAuthorized = 0x9002,
        /// <summary>Forbidden Exception.</summary>
        Forbidden = 0x9003,
        /// <summary>Bad Request Exception.</summary>
        BadRequest = 0x9004,
        /// <summary>Unprocessable Exception.</summary>
        Unprocessable = 0x9005,
        /// <summary>Internal Server Exception.</summary>
        ServerError = 0x9006,
        /// <summary>Invalid Token Exception.</summary>
        InvalidToken = 0x9007,
        /// <summary>Database Connection Exception.</summary>
        DatabaseErr = 0x9008,
        ControllerErr = 0x9009,
        #endregion
        #region DefaultMessage

        /// <summary>
        /// Again Pressed Progress When Progress Not Completed
        /// </summary>
        _1000 = 0x9100,
        /// <summary>
        /// Exception Occur
        /// </summary>
        _1001 = 0x9101,
        /// <summary>
        /// Not Found Exception.
        /// </summary>
        _1002 = 0x9102,
        /// <summary>
        /// Un Authorized Exception.
        /// </summary>
        _1003 = 0x9103,
        /// <summary>
        /// Forbidden Exception.
        /// </summary>
        _1004 = 0x9104,
        /// <summary>
        /// Bad Request Exception.
        /// </summary>
        _1005 = 0x9105,
        /// <summary>
        /// Unprocessable Exception.
        /// </summary>
        _1006 = 0x9106,
        /// <summary>
        /// Internal Server Exception.
        /// </summary>
        _1007 = 0x9107,
		/// <summary>
		/// Invalid Token Exception.
		/// </summary>
		_1008 = 0x9108,
		/// <summary>
		/// Database Connection Exception.
		/// </summary>
		_1009 = 0x9109,


		#endregion

		#region Authentication API Messages
		/// <summary>
		/// Login success.
		/// </summary>
		_2000 = 0x9200,

		/// <summary>
		/// Account Exists
		/// </summary>
		_2001 = 0x9201,

		/// <summary>
		/// Account created successfully.
		/// </summary>
		_2002 = 0x9202,

		/// <summary>
		/// Login Failed
		/// </summary>
		_2003 = 0x9203,

		/// <summary>
		/// Login Failed
		/// </summary>
		_2004 = 0x9204,

		/// <summary>
		/// Not Authenticated
		/// </summary>
		_2005 = 0x9205,

		/// <summary>
		/// Not Authenticated
		/// </summary>
		_2006 = 0x9206,

        /// <summary>
        /// Login Failed
        /// </summary>
        UserNotActivated = 0x9207,
        _2008 = 0x9208,
        _2009 = 0x9209,
		#endregion Authentication API Messages

		#region Validation Messages
		/// <summary>
		/// Email Exists.
		/// </summary>
		_3000 = 0x9300,

		/// <summary>
		/// Account Not Found.
		/// </summary>
		_3001 = 0x9301,

		/// <summary>
		/// Password Changed Successfully.
		/// </summary>
		_3002 = 0x9302,

		/// <summary>
		/// Password Not Matched.
		/// </summary>
		_3003 = 0x9303,

		/// <summary>
		/// Email Not Exists.
		/// </summary>
		_3004 = 0x9304,

		/// <summary>
		/// Email Not Exists.
		/// </summary>
		_3005 = 0x9305,

		/// <summary>
		/// Email Not Exists.
		/// </summary>
		_3006 = 0x9306,
        _3007 = 0x9307,
        _3008 = 0x9308,
        _3009 = 0x9309,
		#endregion Validation Messages
		#region Other

		#region HR Project
		/// <summary>
		/// IpId Not Exists.
		/// </summary>
		_4000 = 0x9400,
		/// <summary>
		/// First And Last Name Required.
		/// </summary>
		_4001 = 0x9401,

		/// <summary>
		/// Name Exists.
		/// </summary>
		_4002 = 0x9402,

		/// <summary>
		/// Name Not Give.
		/// </summary>
		_4003 = 0x9403,

		/// <summary>
		/// Date Need Greater Than St., Ed. Date.
		/// </summary>
		_4004 = 0x9404,

		/// <summary>
		/// Not Found
		/// </summary>
		_4005 = 0x9405,

		/// <summary>
		/// History Found
		/// </summary>
		_4006 = 0x9406,

		/// <summary>
		/// Data Found
		/// </summary>
		_4007 = 0x9407,

		/// <summary>
		/// End Date Need Greater Than Start Date
		/// </summary>
		_4008 = 0x9408,

		/// <summary>
		/// Name Status Not Match
		/// </summary>
		_4009 = 0x9409,
		#endregion HR Project

		#region IncentiveProject
		/// <summary>
		/// File ID Not Exists.
		/// </summary>
		_5000 = 0x9500,
		/// <summary>
		/// Name Not Exists.
		/// </summary>
		_5001 = 0x9501,

		/// <summary>
		/// Name Exists.
		/// </summary>
		_5002 = 0x9502,

		/// <summary>
		/// Name Not Give.
		/// </summary>
		_5003 = 0x9503,

		/// <summary>
		/// Date Need Greater Than St., Ed. Date.
		/// </summary>
		_5004 = 0x9504,

		/// <summary>
		/// Not Found
		/// </summary>
		_5005 = 0x9505,

		/// <summary>
		/// History Found
		/// </summary>
		_5006 = 0x9506,

		/// <summary>
		/// Data Found
		/// </summary>
		_5007 = 0x9507,

		/// <summary>
		/// End Date Need Greater Than Start Date
		/// </summary>
		_5008 = 0x9508,


		/// <summary>
		/// Name Status Not Match
		/// </summary>
		_5009 = 0x9509,
		#endregion IncentiveProject

		#endregion
	}
}
