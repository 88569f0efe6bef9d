// Stand-in for the SafeID App cloud (Secure Access Service): in memory, the registration codes it
// has handed out, the organisations registered with it, and the tokens installed into and removed
// from the users' SafeID apps. Tests fill and read the public collections.
using System.Text;
using System.Text.Json;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace Stubs;

public class SafeIdAppCloudService : ISafeIdAppCloudService
{
    /// <summary>
    /// Codes that can still complete a registration; each works once.
    /// </summary>
    public HashSet<string> RegistrationCodes { get; } = new();

    public Dictionary<Guid, (string Name, string LogoUrl, string IconUrl)> Organisations { get; } = new();

    /// <summary>
    /// Tokens now in the apps, by token ownership id; Identity is the user the token was sent to.
    /// </summary>
    public Dictionary<string, (Guid OrganisationUuid, string Identity, byte[] TokenJson)> InstalledTokens { get; } = new();

    /// <summary>
    /// Every removal, in order.
    /// </summary>
    public List<(string TokenOwnershipId, Guid OrganisationUuid, string Identity, byte[] TokenJson)> RemovedTokens { get; } = new();

    private void CheckOrganisation(Guid organisationUuid)
    {
        if (!Organisations.ContainsKey(organisationUuid))
        {
            throw new KeyNotFoundException($"Organisation {organisationUuid} is not registered with the SafeID App Service");
        }
    }

    /// <summary>
    /// False when the organisation holds no token of that ownership id.
    /// </summary>
    private bool Remove(Guid organisationUuid, string tokenOwnershipId)
    {
        if (tokenOwnershipId == null || !InstalledTokens.TryGetValue(tokenOwnershipId, out var token) ||
            token.OrganisationUuid != organisationUuid)
        {
            return false;
        }

        InstalledTokens.Remove(tokenOwnershipId);
        RemovedTokens.Add((tokenOwnershipId, token.OrganisationUuid, token.Identity, token.TokenJson));
        return true;
    }

    public Task CompleteOrganisationRegistration(string registrationCode, Guid newOrganisationUuid, string organisationName,
        string organisationApplicationLogoUrl, string OrganisationApplicationIconUrl)
    {
        if (registrationCode == null || !RegistrationCodes.Contains(registrationCode))
        {
            throw new InvalidOperationException("Registration code is not valid");
        }

        if (!Organisations.TryAdd(newOrganisationUuid, (organisationName, organisationApplicationLogoUrl, OrganisationApplicationIconUrl)))
        {
            throw new InvalidOperationException($"Organisation {newOrganisationUuid} is already registered");
        }

        RegistrationCodes.Remove(registrationCode);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Installing again under the same ownership id replaces the token.
    /// </summary>
    public Task InstallToken(Guid organisationUuid, string tokenOwnershipId, string emailAddress, byte[] safeIdTokenJsonUtf8Bytes)
    {
        CheckOrganisation(organisationUuid);
        InstalledTokens[tokenOwnershipId] = (organisationUuid, emailAddress, safeIdTokenJsonUtf8Bytes);
        return Task.CompletedTask;
    }

    public Task RemoveTokenFromAllApps(Guid organisationUuid, string tokenOwnershipId)
    {
        CheckOrganisation(organisationUuid);
        if (!Remove(organisationUuid, tokenOwnershipId))
        {
            throw new KeyNotFoundException($"Token {tokenOwnershipId} is not installed in any SafeID App");
        }

        return Task.CompletedTask;
    }

    public Task UpdateOrganisationLogoUrl(Guid organisationUuid, string newOrganisationLogoUrl) =>
        throw new NotImplementedException();

    public Task UpdateOrganisationIconUrl(Guid organisationUuid, string newOrganisationIconUrl) =>
        throw new NotImplementedException();

    /// <summary>
    /// Each token is kept as its JSON in UTF-8, as InstallToken receives it.
    /// </summary>
    public Task<List<SafeIdAppCloudServiceBulkTokenResult>> BulkTokenInstall(SafeIdAppCloudServiceBulkInstallActionRequest request)
    {
        CheckOrganisation(request.OrganisationUuid);
        return Task.FromResult(request.Requests.Select(x =>
        {
            InstalledTokens[x.TokenOwnershipId] = (request.OrganisationUuid, x.UserIdentity,
                Encoding.UTF8.GetBytes(JsonSerializer.Serialize(x.TokenData)));
            return new SafeIdAppCloudServiceBulkTokenResult { TokenOwnershipId = x.TokenOwnershipId };
        }).ToList());
    }

    public Task<List<SafeIdAppCloudServiceBulkTokenResult>> BulkTokenRemoval(SafeIdAppCloudServiceBulkRemovalActionRequest request)
    {
        CheckOrganisation(request.OrganisationUuid);
        return Task.FromResult(request.Requests.Select(x => new SafeIdAppCloudServiceBulkTokenResult
        {
            TokenOwnershipId = x,
            ErrorMessage = Remove(request.OrganisationUuid, x) ? null : $"Token {x} is not installed in any SafeID App"
        }).ToList());
    }

    public Task<bool> SendPushAuthenticationRequest(Guid organisationUuid, string identity, string pushAuthenticaionRequestId,
        string safeIdTokenServiceUrl, string stsUrl, string tokenAuth, int pinRetry, DateTime pushAuthenticationExpiry,
        Dictionary<string, string> tokenOwnershipIdBySerialNumber) => throw new NotImplementedException();

    public Task<Dictionary<int, string>> GetUserDevices(Guid organisationUuid, string userIdentity) =>
        throw new NotImplementedException();

    public Task RemoveVerifiedIdentityAndAssociatedTokensFromDevice(Guid organisationUuid, int userDeviceId, string identity) =>
        throw new NotImplementedException();
}
