/*
 * Sends push authentication requests and records their outcome. SendPushAndGetResponse returns a
 * PushAuthenticationResponse, and SendPushAuthenticationRequest returns a string.
 * SetPushAuthenticationResponse stores an authenticated flag against a request id. A user's push
 * authenticator options are listed separately.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Interfaces;

public interface IPushAuthenticationService
{
    Task<PushAuthenticationResponse> SendPushAndGetResponse(string requestUrl, int orgId, int identitySourceId,
        string upn, string userUuid, int? tokenId);

    Task<string> SendPushAuthenticationRequest(Guid organisationUuid, string identity, string tokenOwnershipId,
        string serialNumber, string stsUrl, string tokenAuth, int pinRetry, int timeout);

    /// <summary>
    /// This member is synchronous, unlike the rest of the interface.
    /// </summary>
    void SetPushAuthenticationResponse(string pushAuthenticationRequestId, bool isAuthenticated);

    Task<List<AuthenticatorOption>> GetPushAuthenticatorOptions(int identitySourceId, string userUuid);
}
