/*
 * Result for one input line of a token store move, where the line holds a serial number or a
 * range.
 */
using System.Collections.Generic;

namespace ApplicationCore.Results
{
    public class TokenStoreMoveTokensLineResult
    {
        public TokenStoreMoveTokensLineResult()
        {
            // Starts empty, not null, so per-token results can be appended directly.
            RangeTokenResults = new List<TokenStoreMoveTokensTokenResult>();
        }

        public string SerialNumberOrRange { get; set; }
        public string ErrorMessage { get; set; }

        public List<TokenStoreMoveTokensTokenResult> RangeTokenResults { get; set; }
    }
}
