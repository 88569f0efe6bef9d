/*
 * Stores RFID tokens: it lists a user's tokens by identity source id and uuid, each paired with an
 * int, and creates, reads and updates single tokens.
 */
using ApplicationCore.Entities;
using ApplicationCore.Requests;

namespace ApplicationCore.Interfaces;

public interface IRfidTokenRepository
{
    Task<List<Tuple<RfidToken, int>>> GetRfidTokensByIdentitySouceIdAndUserUuid(int identitySourceId, string userUuid);
    Task<RfidToken> CreateRfidToken(RfidToken rfidToken);
    Task<RfidToken> GetRfidToken(int tokenId);
    Task UpdateRfidToken(RfidTokenUpdateRequest rfidTokenUpdateRequest);
}
