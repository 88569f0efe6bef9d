/*
 * Stores OATH OTP tokens. It creates them, reads them by id with or without the token product,
 * updates them from a request or by the time skew or counter value alone, and lists them by
 * identity source and user uuid.
 */
using ApplicationCore.Entities;
using ApplicationCore.Requests;

namespace ApplicationCore.Interfaces;

public interface IOathTokenRepository
{
    Task CreateOathOtpToken(OathOtpToken oathOtpToken);
    Task<OathOtpToken> GetOathOtpToken(int tokenId);
    Task<OathOtpToken> GetOathOtpTokenWithTokenProduct(int tokenId);
    Task UpdateOathTokenTimeSkewOrCounter(int tokenId, int newTimeSkewOrCounterValue);
    Task UpdateOathToken(OathOtpTokenUpdateRequest oathOtpTokenUpdateRequest);

    /// <summary>
    /// Selects unassigned tokens for an organisation using the token product id list, the identity
    /// source id and desiredNumber.
    /// </summary>
    Task<List<OathOtpToken>> GetUnassignedOathTokens(int orgId, List<int> tokenProductIds, int identitySourceId,
        int desiredNumber);

    Task<List<OathOtpToken>> GetOathOtpTokensByIdentitySouceIdAndUserUuid(int identitySourceId, string userUuid);
}
