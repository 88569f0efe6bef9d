/*
 * Deletes a single token and returns a result, or deletes tokens in bulk with no result, and
 * reports progress through OnTaskProgress.
 */
using ApplicationCore.EventArguments;
using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace ApplicationCore.Interfaces;

public interface ITokenDeletionService
{
    event EventHandler<ProgressEventArgs> OnTaskProgress;

    Task<TokenDeletionResult> DeleteToken(TokenDeletionRequest tokenDeletionRequest);

    Task BulkTokenDeletion(BulkTokenDeletionRequest request);
}
