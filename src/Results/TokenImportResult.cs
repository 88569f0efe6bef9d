/*
 * Per-token import outcome, visible only inside its own assembly because the class is internal.
 */
namespace ApplicationCore.Results
{
    internal class TokenImportResult
    {
        public string RequestId { get; set; }
        public string SerialNumber { get; set; }
        public string Error { get; set; }
        public string Warning { get; set; }
    }
}
