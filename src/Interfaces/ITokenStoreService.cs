using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace ApplicationCore.Interfaces;

/// <summary>
/// Service that handles all logic for token stores in the application.
/// </summary>
public interface ITokenStoreService
{
    /// <summary>
    /// Moves tokens between token stores and returns the outcome.
    /// </summary>
    Task<TokenStoreMoveTokensResult> MoveTokens(TokenStoreMoveTokensRequest request);
    /// <summary>
    /// Deletes a token store that is named in the request.
    /// </summary>
    Task DeleteTokenStore(TokenStoreDeletionRequest request);
}
