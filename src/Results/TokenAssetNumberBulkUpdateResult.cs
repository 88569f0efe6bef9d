/*
 * Totals and per-token results of a bulk asset number update, plus a general error flag and a
 * message.
 */
using System.Collections.Generic;

namespace ApplicationCore.Results
{
    public class TokenAssetNumberBulkUpdateResult
    {
        public TokenAssetNumberBulkUpdateResult()
        {
            // The list starts empty, and nothing here keeps the totals in step with its entries.
            TokenAssetNumberUpdateResults = new List<TokenAssetNumberUpdateResult>();
        }

        public int TotalProcessed { get; set; }
        public int TotalErrors { get; set; }
        public int TotalUpdated { get; set; }
        public bool GeneralError { get; set; }
        public string GeneralErrorMessage { get; set; }
        public List<TokenAssetNumberUpdateResult> TokenAssetNumberUpdateResults { get; set; }
    }
}
