/*
 * Stores grid card tokens: it lists a user's tokens, each paired with an int, and creates, reads
 * and updates single tokens.
 */
using ApplicationCore.Entities;

namespace ApplicationCore.Interfaces;

public interface IGridCardTokenRepository
{
    Task<List<Tuple<GridCardToken, int>>> GetGridCardTokensByIdentitySouceIdAndUserUuid(int identitySourceId,
        string userUuid);

    Task<GridCardToken> CreateGridCardToken(GridCardToken gridCardToken);
    Task<GridCardToken> GetGridCardToken(int tokenId);

    /// <summary>
    /// Width and height are bytes, so each is limited to 0–255.
    /// </summary>
    Task UpdateGridCardToken(int tokenId, int tokenStoreId, string assetNumber, byte width, byte height,
        string secret);
}
