namespace ApplicationCore.Results
{
    /// <summary>
    /// The outcome of checking a token's response in a workflow step. ValidatingAgentIds is null
    /// when no agent constrains the token; ValidatingAgentIdsPosition is null when the check failed.
    /// </summary>
    public class TokenValidationResult
    {
        public bool IsValid { get; set; }

        public List<int> ValidatingAgentIds { get; set; }

        public int? ValidatingAgentIdsPosition { get; set; }
    }
}
