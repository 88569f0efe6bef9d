/*
 * Pairs a bulk request ID with the error message returned for it.
 */
namespace ApplicationCore.Results
{
    public class SafeIdServiceBulkTokenResult
    {
        public string RequestId { get; set; }
        public string ErrorMessage { get; set; }
    }
}
