/*
 * Declares the operations for reading and changing an Azure AD user's authentication methods, one
 * group per method kind named in the members. Most members take the AzureAdIdentitySource, a user
 * id and, where one method is targeted, an authentication method id. Some deletes and a few other
 * calls take a single request object instead. Every member is asynchronous, and several mutations
 * return a bare Task with no entity.
 */
using ApplicationCore.Entities;
using ApplicationCore.Entities.AzureAuthenticationMethods;
using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace ApplicationCore.Interfaces;

public interface IAzureUserAuthenticationMethodsService
{
    /// <summary>
    /// This aggregate read takes one request object rather than the identity-source and user-id
    /// pair the per-kind getters use, and returns a single AzureUserAuthenticationMethods value.
    /// </summary>
    Task<AzureUserAuthenticationMethods> GetAdUserAuthenticationMethods(
        AzureAdGetAuthenticationMethodsRequest request);

    /// <summary>
    /// The per-kind getters share one shape: the singular form needs an authentication method id
    /// and returns one entity, and the plural form returns a List for the user.
    /// </summary>
    Task<AzureFido2AuthenticationMethod> GetFido2AuthenticationMethod(AzureAdIdentitySource azureAdIdentitySource,
        string userId, string authenticationMethodId);

    Task<List<AzureFido2AuthenticationMethod>> GetFido2AuthenticationMethods(
        AzureAdIdentitySource azureAdIdentitySource, string userId);

    /// <summary>
    /// This delete takes a request object; DeleteFido2AuthenticationMethodNoPermissionCheck further
    /// down takes the identity source and ids directly.
    /// </summary>
    Task DeleteFido2AuthenticationMethod(AzureAdDeleteFidoTokenRequest request);

    Task<AzureMicrosoftAuthenticatorMethod> GetMicrosoftAuthenticatorMethod(
        AzureAdIdentitySource azureAdIdentitySource, string userId, string authenticationMethodId);

    Task<List<AzureMicrosoftAuthenticatorMethod>> GetMicrosoftAuthenticatorMethods(
        AzureAdIdentitySource azureAdIdentitySource, string userId);

    Task DeleteMicrosoftAuthenticatorMethod(AzureAdDeleteMicrosoftAuthenticatorRequest request);

    Task<AzureWindowsHelloForBusinessAuthenticationMethod> GetWindowsHelloForBusinessAuthenticationMethod(
        AzureAdIdentitySource azureAdIdentitySource, string userId, string authenticationMethodId);

    Task<List<AzureWindowsHelloForBusinessAuthenticationMethod>> GetWindowsHelloForBusinessAuthenticationMethods(
        AzureAdIdentitySource azureAdIdentitySource, string userId);

    /// <summary>
    /// The Windows Hello, phone and email deletes take the identity source, user id and method id
    /// directly, unlike the FIDO2, authenticator and temporary access pass deletes, which take
    /// request objects.
    /// </summary>
    Task DeleteWindowsHelloForBusinessAuthenticationMethod(AzureAdIdentitySource azureAdIdentitySource, string userId,
        string authenticationMethodId);

    Task<AzureTemporaryAccessPassAuthenticationMethod> GetTemporaryAccessPassAuthenticationMethod(
        AzureAdIdentitySource azureAdIdentitySource, string userId, string authenticationMethodId);

    Task<List<AzureTemporaryAccessPassAuthenticationMethod>> GetTemporaryAccessPassAuthenticationMethods(
        AzureAdIdentitySource azureAdIdentitySource, string userId);

    Task DeleteTemporaryAccessPassAuthenticationMethod(AzureAdDeleteTemporaryAccessPassRequest request);

    /// <summary>
    /// Creation returns the created temporary access pass entity, while
    /// RemoveExistingTemporaryPassAndCreateNewTemporaryPass returns only a string.
    /// </summary>
    Task<AzureTemporaryAccessPassAuthenticationMethod> CreateTemporaryAccessPassAuthenticationMethod(
        AzureAdIdentitySource azureAdIdentitySource, string userId,
        AzureCreateTemporaryAccessPassRequest createTemporaryAccessPassRequest);

    Task<AzurePhoneAuthenticationMethod> GetPhoneAuthenticationMethod(AzureAdIdentitySource azureAdIdentitySource,
        string userId, string authenticationMethodId);

    Task<List<AzurePhoneAuthenticationMethod>> GetPhoneAuthenticationMethods(
        AzureAdIdentitySource azureAdIdentitySource, string userId);

    Task DeletePhoneAuthenticationMethod(AzureAdIdentitySource azureAdIdentitySource, string userId,
        string authenticationMethodId);

    /// <summary>
    /// Phone has three mutation paths: an update by method id, an add from a create request, and an
    /// SMS sign-in toggle through the enabled flag. None of them returns the changed entity.
    /// </summary>
    Task UpdatePhoneAuthenticationMethod(AzureAdIdentitySource azureAdIdentitySource, string userId,
        string authenticationMethodId, AzureUpdatePhoneRequest updatePhoneRequest);

    Task AddPhoneAuthenticationMethod(AzureAdIdentitySource azureAdIdentitySource, string userId,
        AzureCreatePhoneRequest createPhoneRequest);

    Task UpdatePhoneAuthenticationMethodSmsSignIn(AzureAdIdentitySource azureAdIdentitySource, string userId,
        string authenticationMethodId, bool enabled);

    Task<AzureEmailAuthenticationMethod> GetEmailAuthenticationMethod(AzureAdIdentitySource azureAdIdentitySource,
        string userId, string authenticationMethodId);

    Task<List<AzureEmailAuthenticationMethod>> GetEmailAuthenticationMethods(
        AzureAdIdentitySource azureAdIdentitySource, string userId);

    Task DeleteEmailAuthenticationMethod(AzureAdIdentitySource azureAdIdentitySource, string userId,
        string authenticationMethodId);

    /// <summary>
    /// emailAddress comes before authenticationMethodId here, and the add variant below has no
    /// method id at all; both return the resulting email entity.
    /// </summary>
    Task<AzureEmailAuthenticationMethod> UpdateEmailAuthenticationMethod(AzureAdIdentitySource azureAdIdentitySource,
        string userId, string emailAddress, string authenticationMethodId);

    Task<AzureEmailAuthenticationMethod> AddEmailAuthenticationMethod(AzureAdIdentitySource azureAdIdentitySource,
        string userId, string emailAddress);

    Task<AzurePasswordAuthenticationMethod> GetPasswordAuthenticationMethod(
        AzureAdIdentitySource azureAdIdentitySource, string userId, string authenticationMethodId);

    Task<List<AzurePasswordAuthenticationMethod>> GetPasswordAuthenticationMethods(
        AzureAdIdentitySource azureAdIdentitySource, string userId);

    /// <summary>
    /// There are two reset paths, one with a caller-supplied AzurePasswordResetRequest and one with
    /// a system-generated password, and each has its own result type.
    /// GetPasswordAuthenticationMethodResetStatus returns an AzureOperationStatus for the same
    /// identity source, user and method id.
    /// </summary>
    Task<AzurePasswordResetResult> ResetPasswordAuthenticationMethod(AzureAdIdentitySource azureAdIdentitySource,
        string userId, string authenticationMethodId, AzurePasswordResetRequest passwordResetRequest);

    Task<AzureSystemGeneratedPasswordResetResult> ResetPasswordAuthenticationMethodUsingSystemGeneratedPassword(
        AzureAdIdentitySource azureAdIdentitySource, string userId, string authenticationMethodId);

    Task<AzureOperationStatus> GetPasswordAuthenticationMethodResetStatus(
        AzureAdIdentitySource azureAdIdentitySource, string userId, string authenticationMethodId);

    Task<string> RemoveExistingTemporaryPassAndCreateNewTemporaryPass(
        AzureAdRemoveExistingTemporaryPassAndCreateNewTemporaryPassRequest request);

    /// <summary>
    /// The return type is object, so callers must cast to whatever concrete shape the
    /// implementation produces.
    /// </summary>
    Task<object> GetFidoTokenAssignmentPin(AzureAdFidoTokenAssignmentRevealPinRequest request);

    Task DeleteFido2AuthenticationMethodNoPermissionCheck(AzureAdIdentitySource identitySource, string azureUserObjectId,
        string fidoAuthenticationMethodId);

    /// <summary>
    /// Software OATH creation is keyed by upn, whereas the software OATH getters and delete take a
    /// user id.
    /// </summary>
    Task<AzureSoftwareOathAuthenticationMethod> CreateSoftwareOathAuthenticationMethod(
        AzureAdIdentitySource identitySource, string upn);

    Task<List<AzureSoftwareOathAuthenticationMethod>> GetAzureSoftwareOathAuthenticationMethods(
        AzureAdIdentitySource azureAdIdentitySource, string userId);

    Task DeleteSoftwareOathAuthenticationMethodNoPermissionCheck(AzureAdIdentitySource azureAdIdentitySource,
        string azureUserId, string authenticationMethodId);

    Task<AzureSoftwareOathAuthenticationMethod> GetAzureSoftwareOathAuthenticationMethod(
        AzureAdIdentitySource azureAdIdentitySource, string userId, string authenticationMethodId);

    /// <summary>
    /// Returns a bool for a request object rather than taking the identity-source and user-id pair.
    /// </summary>
    Task<bool> DoesPolicyAllowUserToHaveTemporaryAccessPass(
        AzureDoesPolicyAllowUserToHaveTemporaryAccessPassRequest request);

    /// <summary>
    /// Unlike the other members, this one also takes the id of the requesting user and a nullable
    /// azureKeyVaultId. The target user is given by upn, and defaultMethodType is a plain string.
    /// </summary>
    Task SetUserDefaultSignInMethod(AzureAdIdentitySource azureAdIdentitySource, string upn, string defaultMethodType,
        string userIdMakingRequest, int? azureKeyVaultId);
}
