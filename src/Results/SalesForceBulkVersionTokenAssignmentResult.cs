/*
 * Maps a bulk request ID to the assigned Salesforce token ID, or to an error message.
 */
namespace ApplicationCore.Results
{
    public class SalesForceBulkVersionTokenAssignmentResult
    {
        public string RequestId { get; set; }
        public string SalesForceTokenId { get; set; }
        public string ErrorMessage { get; set; }
    }
}
