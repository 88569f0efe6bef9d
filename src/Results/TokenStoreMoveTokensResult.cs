/*
 * Top-level outcome of a token store move: one line result for each input line, plus an overall
 * error flag and message.
 */
using System.Collections.Generic;

namespace ApplicationCore.Results
{
    public class TokenStoreMoveTokensResult
    {
        public TokenStoreMoveTokensResult()
        {
            // Created empty, so line results can be appended without a null check.
            TokenStoreMoveTokensLineResults = new List<TokenStoreMoveTokensLineResult>();
        }

        public List<TokenStoreMoveTokensLineResult> TokenStoreMoveTokensLineResults { get; set; }
        public bool Error { get; set; }
        public string ErrorMessage { get; set; }
    }
}
