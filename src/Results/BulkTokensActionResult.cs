/*
 * Summarises a bulk token action with request counters, the identifier type used, and the failed
 * and warned per-request results. Both lists start empty in the constructor. The counters are set
 * separately and are not derived from the list sizes.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Results;
public class BulkTokensActionResult
{
    public BulkTokensActionResult()
    {
        this.FailedBulkTokenActionResults = new List<BulkTokenActionResult>();
        this.BulkTokenActionResultWarnings = new List<BulkTokenActionResult>();
    }

    public int NumberOfRequestsProcessed { get; set; }
    public int NumberOfSuccessfulRequests { get; set; }
    public int NumberOfFailedRequests { get; set; }
    public int NumberOfRequestWarnings { get; set; }
    public TokenIdentifierType TokenIdentifierType { get; set; }
    public List<BulkTokenActionResult> FailedBulkTokenActionResults { get; set; }
    public List<BulkTokenActionResult> BulkTokenActionResultWarnings { get; set; }
}
