// Stand-in for Microsoft Graph's user authentication methods: reads, creates and deletes the FIDO2
// and software OATH methods of the users of the in-memory tenants of AzureTenants, and records a
// user's default sign-in method in the user's "defaultSignInMethod" attribute.
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Entities.AzureAuthenticationMethods;
using ApplicationCore.Exceptions;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using OtpNet;
using System.Security.Cryptography;

namespace Stubs;

public class AzureUserAuthenticationMethodsService : IAzureUserAuthenticationMethodsService
{
    private readonly AzureTenants _tenants;
    private readonly IAzureADService _azureADService;

    public AzureUserAuthenticationMethodsService(AzureTenants tenants, IAzureADService azureADService)
    {
        _tenants = tenants;
        _azureADService = azureADService;
    }

    private static void Remove<T>(List<T> methods, T method, string authenticationMethodId)
    {
        if (method == null)
        {
            throw new AzureException("ResourceNotFound", $"Authentication method '{authenticationMethodId}' not found.");
        }

        methods.Remove(method);
    }

    /// <summary>
    /// Graph lists all of a user's authentication methods here; this stub throws
    /// NotImplementedException instead.
    /// </summary>
    public Task<AzureUserAuthenticationMethods> GetAdUserAuthenticationMethods(AzureAdGetAuthenticationMethodsRequest request) => throw new NotImplementedException();

    /// <summary>
    /// Reading one FIDO2 method by id throws NotImplementedException in this stub, where Graph
    /// returns the method; only the list read below is served.
    /// </summary>
    public Task<AzureFido2AuthenticationMethod> GetFido2AuthenticationMethod(AzureAdIdentitySource azureAdIdentitySource, string userId, string authenticationMethodId) => throw new NotImplementedException();

    public Task<List<AzureFido2AuthenticationMethod>> GetFido2AuthenticationMethods(AzureAdIdentitySource azureAdIdentitySource, string userId)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        return Task.FromResult(AzureTenants.Tenant.EntryOf(tenant.Fido2Methods, tenant.RequireUser(userId)).ToList());
    }

    /// <summary>
    /// Needs the "USN" right on the user, as unassigning a token does.
    /// </summary>
    public async Task DeleteFido2AuthenticationMethod(AzureAdDeleteFidoTokenRequest request)
    {
        var user = await _azureADService.GetUserFromAzureById(request.AzureAdIdentitySource, request.AzureUserId)
                   ?? throw new AzureException("Request_ResourceNotFound", $"Resource '{request.AzureUserId}' does not exist.");
        if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, user, "USN"))
        {
            throw new AuthorizationException("You are not authorized to unassign Tokens from this user");
        }

        await DeleteFido2AuthenticationMethodNoPermissionCheck(request.AzureAdIdentitySource, request.AzureUserId, request.AuthenticationMethodId);
    }

    /// <summary>
    /// The Microsoft Authenticator, Windows Hello for Business, Temporary Access Pass, phone, email
    /// and password methods, which Graph serves, all throw NotImplementedException in this stub.
    /// </summary>
    public Task<AzureMicrosoftAuthenticatorMethod> GetMicrosoftAuthenticatorMethod(AzureAdIdentitySource azureAdIdentitySource, string userId, string authenticationMethodId) => throw new NotImplementedException();

    public Task<List<AzureMicrosoftAuthenticatorMethod>> GetMicrosoftAuthenticatorMethods(AzureAdIdentitySource azureAdIdentitySource, string userId) => throw new NotImplementedException();

    public Task DeleteMicrosoftAuthenticatorMethod(AzureAdDeleteMicrosoftAuthenticatorRequest request) => throw new NotImplementedException();

    public Task<AzureWindowsHelloForBusinessAuthenticationMethod> GetWindowsHelloForBusinessAuthenticationMethod(AzureAdIdentitySource azureAdIdentitySource, string userId, string authenticationMethodId) => throw new NotImplementedException();

    public Task<List<AzureWindowsHelloForBusinessAuthenticationMethod>> GetWindowsHelloForBusinessAuthenticationMethods(AzureAdIdentitySource azureAdIdentitySource, string userId) => throw new NotImplementedException();

    public Task DeleteWindowsHelloForBusinessAuthenticationMethod(AzureAdIdentitySource azureAdIdentitySource, string userId, string authenticationMethodId) => throw new NotImplementedException();

    public Task<AzureTemporaryAccessPassAuthenticationMethod> GetTemporaryAccessPassAuthenticationMethod(AzureAdIdentitySource azureAdIdentitySource, string userId, string authenticationMethodId) => throw new NotImplementedException();

    public Task<List<AzureTemporaryAccessPassAuthenticationMethod>> GetTemporaryAccessPassAuthenticationMethods(AzureAdIdentitySource azureAdIdentitySource, string userId) => throw new NotImplementedException();

    public Task DeleteTemporaryAccessPassAuthenticationMethod(AzureAdDeleteTemporaryAccessPassRequest request) => throw new NotImplementedException();

    public Task<AzureTemporaryAccessPassAuthenticationMethod> CreateTemporaryAccessPassAuthenticationMethod(AzureAdIdentitySource azureAdIdentitySource, string userId, AzureCreateTemporaryAccessPassRequest createTemporaryAccessPassRequest) => throw new NotImplementedException();

    public Task<AzurePhoneAuthenticationMethod> GetPhoneAuthenticationMethod(AzureAdIdentitySource azureAdIdentitySource, string userId, string authenticationMethodId) => throw new NotImplementedException();

    public Task<List<AzurePhoneAuthenticationMethod>> GetPhoneAuthenticationMethods(AzureAdIdentitySource azureAdIdentitySource, string userId) => throw new NotImplementedException();

    public Task DeletePhoneAuthenticationMethod(AzureAdIdentitySource azureAdIdentitySource, string userId, string authenticationMethodId) => throw new NotImplementedException();

    public Task UpdatePhoneAuthenticationMethod(AzureAdIdentitySource azureAdIdentitySource, string userId, string authenticationMethodId, AzureUpdatePhoneRequest updatePhoneRequest) => throw new NotImplementedException();

    public Task AddPhoneAuthenticationMethod(AzureAdIdentitySource azureAdIdentitySource, string userId, AzureCreatePhoneRequest createPhoneRequest) => throw new NotImplementedException();

    public Task UpdatePhoneAuthenticationMethodSmsSignIn(AzureAdIdentitySource azureAdIdentitySource, string userId, string authenticationMethodId, bool enabled) => throw new NotImplementedException();

    public Task<AzureEmailAuthenticationMethod> GetEmailAuthenticationMethod(AzureAdIdentitySource azureAdIdentitySource, string userId, string authenticationMethodId) => throw new NotImplementedException();

    public Task<List<AzureEmailAuthenticationMethod>> GetEmailAuthenticationMethods(AzureAdIdentitySource azureAdIdentitySource, string userId) => throw new NotImplementedException();

    public Task DeleteEmailAuthenticationMethod(AzureAdIdentitySource azureAdIdentitySource, string userId, string authenticationMethodId) => throw new NotImplementedException();

    public Task<AzureEmailAuthenticationMethod> UpdateEmailAuthenticationMethod(AzureAdIdentitySource azureAdIdentitySource, string userId, string emailAddress, string authenticationMethodId) => throw new NotImplementedException();

    public Task<AzureEmailAuthenticationMethod> AddEmailAuthenticationMethod(AzureAdIdentitySource azureAdIdentitySource, string userId, string emailAddress) => throw new NotImplementedException();

    public Task<AzurePasswordAuthenticationMethod> GetPasswordAuthenticationMethod(AzureAdIdentitySource azureAdIdentitySource, string userId, string authenticationMethodId) => throw new NotImplementedException();

    public Task<List<AzurePasswordAuthenticationMethod>> GetPasswordAuthenticationMethods(AzureAdIdentitySource azureAdIdentitySource, string userId) => throw new NotImplementedException();

    public Task<AzurePasswordResetResult> ResetPasswordAuthenticationMethod(AzureAdIdentitySource azureAdIdentitySource, string userId, string authenticationMethodId, AzurePasswordResetRequest passwordResetRequest) => throw new NotImplementedException();

    public Task<AzureSystemGeneratedPasswordResetResult> ResetPasswordAuthenticationMethodUsingSystemGeneratedPassword(AzureAdIdentitySource azureAdIdentitySource, string userId, string authenticationMethodId) => throw new NotImplementedException();

    public Task<AzureOperationStatus> GetPasswordAuthenticationMethodResetStatus(AzureAdIdentitySource azureAdIdentitySource, string userId, string authenticationMethodId) => throw new NotImplementedException();

    public Task<string> RemoveExistingTemporaryPassAndCreateNewTemporaryPass(AzureAdRemoveExistingTemporaryPassAndCreateNewTemporaryPassRequest request) => throw new NotImplementedException();

    public Task<object> GetFidoTokenAssignmentPin(AzureAdFidoTokenAssignmentRevealPinRequest request) => throw new NotImplementedException();

    public Task DeleteFido2AuthenticationMethodNoPermissionCheck(AzureAdIdentitySource identitySource, string azureUserObjectId, string fidoAuthenticationMethodId)
    {
        var tenant = _tenants.For(identitySource);
        var methods = AzureTenants.Tenant.EntryOf(tenant.Fido2Methods, tenant.RequireUser(azureUserObjectId));
        Remove(methods, methods.FirstOrDefault(m => m.Id == fidoAuthenticationMethodId), fidoAuthenticationMethodId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Adds a method with a new random 160-bit secret, in Base32.
    /// </summary>
    public Task<AzureSoftwareOathAuthenticationMethod> CreateSoftwareOathAuthenticationMethod(AzureAdIdentitySource identitySource, string upn)
    {
        var tenant = _tenants.For(identitySource);
        var method = new AzureSoftwareOathAuthenticationMethod
        {
            Id = Guid.NewGuid().ToString(),
            SecretKey = Base32Encoding.ToString(RandomNumberGenerator.GetBytes(20))
        };
        AzureTenants.Tenant.EntryOf(tenant.SoftwareOathMethods, tenant.RequireUser(upn)).Add(method);
        return Task.FromResult(method);
    }

    public Task<List<AzureSoftwareOathAuthenticationMethod>> GetAzureSoftwareOathAuthenticationMethods(AzureAdIdentitySource azureAdIdentitySource, string userId)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        return Task.FromResult(AzureTenants.Tenant.EntryOf(tenant.SoftwareOathMethods, tenant.RequireUser(userId)).ToList());
    }

    public Task DeleteSoftwareOathAuthenticationMethodNoPermissionCheck(AzureAdIdentitySource azureAdIdentitySource, string azureUserId, string authenticationMethodId)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        var methods = AzureTenants.Tenant.EntryOf(tenant.SoftwareOathMethods, tenant.RequireUser(azureUserId));
        Remove(methods, methods.FirstOrDefault(m => m.Id == authenticationMethodId), authenticationMethodId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Null when the user or the method is gone.
    /// </summary>
    public Task<AzureSoftwareOathAuthenticationMethod> GetAzureSoftwareOathAuthenticationMethod(AzureAdIdentitySource azureAdIdentitySource, string userId, string authenticationMethodId)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        var user = tenant.FindUser(userId);
        return Task.FromResult(user == null
            ? null
            : AzureTenants.Tenant.EntryOf(tenant.SoftwareOathMethods, user).FirstOrDefault(m => m.Id == authenticationMethodId));
    }

    public Task<bool> DoesPolicyAllowUserToHaveTemporaryAccessPass(AzureDoesPolicyAllowUserToHaveTemporaryAccessPassRequest request) => throw new NotImplementedException();

    /// <summary>
    /// "oath" needs a hardware or software OATH token on the user.
    /// </summary>
    public Task SetUserDefaultSignInMethod(AzureAdIdentitySource azureAdIdentitySource, string upn, string defaultMethodType, string userIdMakingRequest, int? azureKeyVaultId)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        var user = tenant.RequireUser(upn);
        if (defaultMethodType == "oath" && !tenant.TokensOf(user).Any() && !AzureTenants.Tenant.EntryOf(tenant.SoftwareOathMethods, user).Any())
        {
            throw new AzureException("badRequest", $"User {upn} has no OATH token to sign in with.");
        }

        AzureTenants.Tenant.EntryOf(tenant.UserAttributes, user)["defaultSignInMethod"] = defaultMethodType;
        return Task.CompletedTask;
    }
}
