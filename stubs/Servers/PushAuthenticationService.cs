// Stand-in for the push authentication server: in memory, the push-capable authenticators (tokens)
// of each user and the answer each gives to a push. A test sets them with SetAuthenticator.
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.Interfaces;

namespace Stubs;

public class PushAuthenticationService : IPushAuthenticationService
{
    private readonly Dictionary<(int IdentitySourceId, string UserUuid), List<(int TokenId, string Name, PushAuthenticationResponse Answer)>> _authenticators = new();

    /// <summary>
    /// Adds the user's authenticator with this token id, or changes its name and answer.
    /// </summary>
    public void SetAuthenticator(int identitySourceId, string userUuid, int tokenId, string name, PushAuthenticationResponse answer)
    {
        if (!_authenticators.TryGetValue((identitySourceId, userUuid), out var list))
        {
            list = new();
            _authenticators[(identitySourceId, userUuid)] = list;
        }

        list.RemoveAll(x => x.TokenId == tokenId);
        list.Add((tokenId, name, answer));
    }

    private List<(int TokenId, string Name, PushAuthenticationResponse Answer)> Of(int identitySourceId, string userUuid) =>
        _authenticators.TryGetValue((identitySourceId, userUuid), out var list) ? list : new();

    /// <summary>
    /// The answer of the chosen authenticator, or of the user's first one when none is chosen;
    /// PushCapableDeviceNotFound when there is no such authenticator.
    /// </summary>
    public Task<PushAuthenticationResponse> SendPushAndGetResponse(string requestUrl, int orgId, int identitySourceId,
        string upn, string userUuid, int? tokenId)
    {
        var authenticators = Of(identitySourceId, userUuid).Where(x => tokenId == null || x.TokenId == tokenId).ToList();
        return Task.FromResult(authenticators.Count == 0
            ? PushAuthenticationResponse.PushCapableDeviceNotFound
            : authenticators[0].Answer);
    }

    public Task<string> SendPushAuthenticationRequest(Guid organisationUuid, string identity, string tokenOwnershipId,
        string serialNumber, string stsUrl, string tokenAuth, int pinRetry, int timeout) =>
        throw new NotImplementedException();

    public void SetPushAuthenticationResponse(string pushAuthenticationRequestId, bool isAuthenticated) =>
        throw new NotImplementedException();

    public Task<List<AuthenticatorOption>> GetPushAuthenticatorOptions(int identitySourceId, string userUuid)
    {
        return Task.FromResult(Of(identitySourceId, userUuid)
            .Select(x => new AuthenticatorOption { AuthenticatorId = x.TokenId.ToString(), AuthenticatorName = x.Name })
            .ToList());
    }
}
