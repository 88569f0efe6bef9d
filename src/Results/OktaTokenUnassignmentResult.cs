namespace ApplicationCore.Results
{
    /// <summary>
    /// ErrorCode can carry a code alongside the message when unassignment fails.
    /// </summary>
    public class OktaTokenUnassignmentResult
    {
        /// <summary>
        /// If not null sign os is enabled, otherwise not enabled
        /// </summary>
        public string? OktaUserId { get; set; }
        public bool Error { get; set; }
        public string? ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
