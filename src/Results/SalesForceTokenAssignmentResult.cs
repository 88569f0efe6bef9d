/*
 * Outcome of a SalesForce token assignment: the SalesForce token id, plus an Error flag with a
 * code and a message.
 */
namespace ApplicationCore.Results
{
    public class SalesForceTokenAssignmentResult
    {
        public string SalesForceTokenId { get; set; }
        public bool Error { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
