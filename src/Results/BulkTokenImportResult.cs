/*
 * Internal tally of an import run: counters for processed, successful, failed and warned requests,
 * plus the failed and warned entries. The constructor creates both lists empty so entries can be
 * appended straight away.
 */
namespace ApplicationCore.Results;
internal class BulkTokenImportResult
{
    public BulkTokenImportResult()
    {
            this.FailedTokenImportResults = new List<TokenImportResult>();
            this.TokenImportResultWarnings = new List<TokenImportResult>();
        }

        public int NumberOfRequestsProcessed { get; set; }
        public int NumberOfSuccessfulRequests { get; set; }
        public int NumberOfFailedRequests { get; set; }
        public int NumerOfRequestWarnings { get; set; }
        public List<TokenImportResult> FailedTokenImportResults { get; set; }
        public List<TokenImportResult> TokenImportResultWarnings { get; set; }
    }
