using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    /// <summary>
    /// Assigns licence LicenseId to the user UserUuid of identity source IdentitySourceId.
    /// </summary>
    public class UserMfaLicenseAssignRequest : RequestBase
    {
        public UserMfaLicenseAssignRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {
        }
        public int IdentitySourceId { get; set; }
        public string UserUuid { get; set; }
        public int LicenseId { get; set; }
    }
}
