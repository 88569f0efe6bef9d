namespace ApplicationCore.Results
{
    /// <summary>
    /// Error and ErrorMessage report a failed assignment.
    /// </summary>
    public class OktaTokenAssignmentResult
    {
        /// <summary>
        /// If not null sign os is enabled, otherwise not enabled
        /// </summary>
        public string? OktaTokenId { get; set; }
        public string OktaUserId { get; set; }
        public bool Error { get; set; }
        public string ErrorMessage { get; set; }
    }
}
