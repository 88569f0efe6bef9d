/*
 * Outcome of a SalesForce token unassignment: an Error flag plus an error code and a message.
 */
namespace ApplicationCore.Results
{
    public class SalesForceTokenUnassignmentResult
    {
        public bool Error { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
