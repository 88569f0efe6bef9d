using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace ApplicationCore.Interfaces;

/// <summary>
/// Service that is responsible for sending requests to the Cloud API for the SafeID mobile application.
/// </summary>
public interface ISafeIdAppCloudService
{
    /// <summary>
    /// Completes the registration of a new organisation in the Secure Access Service (SAS) cloud and returns the newly created
    /// access key to access the organisations resources in the cloud.
    /// </summary>
    /// <param name="registrationCode">The registration code to use to complete the registration.</param>
    /// <param name="newOrganisationUuid">The new organisation UUID to set for the new organisation.</param>
    /// <param name="organisationName">The name of the organisation.</param>
    /// <param name="organisationApplicationLogoUrl">Logo to be used for applications in this organisation.</param>
    /// <param name="OrganisationApplicationIconUrl">Icon to be used for applications in this organisation's notifications.</param>
    /// <returns></returns>
    /// <exception cref="RequestException">Thrown if registration cannot be completed for the provided registration code.</exception>
    Task CompleteOrganisationRegistration(string registrationCode, Guid newOrganisationUuid, string organisationName, string organisationApplicationLogoUrl, string OrganisationApplicationIconUrl);

    /// <summary>
    /// Installs a OATH OTP SafeID token into the SafeID mobile application for an organisation and user.
    /// </summary>
    /// <param name="organisationUuid">The organisation UUID the SafeID mobile application is registered under.</param>
    /// <param name="tokenOwnershipId">The uuid of the user that the token will be installed to.</param>
    /// <param name="emailAddress">The email address of the user. Used to show label in SafeID Mobile App.</param>
    /// <param name="safeIdTokenJsonUtf8Bytes">The bytes of the token json that makes up the OATH OTP SafeID token.</param>
    /// <returns></returns>
    /// <exception cref="SasOrgNotRegisteredException">Thrown if the provided organisation in SafeID mobile application has not been fully registered.</exception>
    /// <exception cref="SasOrgNotFoundException">Thrown if the provided organisation of SafeID mobile application is not found in the SAS cloud.</exception>
    Task InstallToken(Guid organisationUuid, string tokenOwnershipId, string emailAddress, byte[] safeIdTokenJsonUtf8Bytes);

    /// <summary>
    /// Removes a OTP SafeID token that has been installed to the SafeID mobile application for an organisation and user.
    /// Throws an exception if the organisation is not registered in the cloud.
    /// </summary>
    /// <param name="organisationUuid">The organisation UUID the SafeID mobile application is registered under.</param>
    /// <param name="tokenOwnershipId">The uuid of the user that the token will be instalrled to.</param>
    /// <returns></returns>
    /// <exception cref="SasOrgNotRegisteredException">Thrown if the provided organisation in SafeID mobile application has not been fully registered.</exception>
    /// <exception cref="SasOrgNotFoundException">Thrown if the provided organisation of SafeID mobile application is not found in the SAS cloud.</exception>
    /// <exception cref="SasUserTokenNotFoundException">Thrown if the provided user in SafeID mobile application is not found in the SAS cloud.</exception>
    Task RemoveTokenFromAllApps(Guid organisationUuid, string tokenOwnershipId);

    /// <summary>
    /// Updates the organisations logo used for SafeID mobile application.
    /// </summary>
    /// <param name="organisationUuid">The organisation UUID organisation logo is being updated for.</param>
    /// <param name="newOrganisationLogoUrl">The new organisation logo url.</param>
    /// <returns></returns>
    /// <exception cref="SasOrgNotRegisteredException">Thrown if the provided organisation in SafeID mobile application has not been fully registered.</exception>
    /// <exception cref="SasOrgNotFoundException">Thrown if the provided organisation of SafeID mobile application is not found in the SAS cloud.</exception>
    Task UpdateOrganisationLogoUrl(Guid organisationUuid, string newOrganisationLogoUrl);

    /// <summary>
    /// Updates the organisations icon used for SafeID mobile application.
    /// </summary>
    /// <param name="organisationUuid">The organisation UUID organisation logo is being updated for.</param>
    /// <param name="newOrganisationIconUrl">The new organisation icon url.</param>
    /// <returns></returns>
    /// <exception cref="SasOrgNotRegisteredException">Thrown if the provided organisation in SafeID mobile application has not been fully registered.</exception>
    /// <exception cref="SasOrgNotFoundException">Thrown if the provided organisation of SafeID mobile application is not found in the SAS cloud.</exception>
    Task UpdateOrganisationIconUrl(Guid organisationUuid, string newOrganisationIconUrl);

    /// <summary>
    /// Executes a bulk token install action for the SafeID App.
    /// </summary>
    /// <param name="request">The request containing the parameters and details for the bulk install action.</param>
    /// <returns>A collection of outcomes for each token install attempt, including any errors encountered.</returns>
    /// <exception cref="Exception">Thrown if any error occurs during the bulk install operation.</exception>
    Task<List<SafeIdAppCloudServiceBulkTokenResult>> BulkTokenInstall(SafeIdAppCloudServiceBulkInstallActionRequest request);

    /// <summary>
    /// Executes a bulk token removal action for the SafeID App.
    /// </summary>
    /// <param name="request">The request containing the parameters and details for the bulk removal action.</param>
    /// <returns>A collection of outcomes for each token removal attempt, including any errors encountered.</returns>
    Task<List<SafeIdAppCloudServiceBulkTokenResult>> BulkTokenRemoval(SafeIdAppCloudServiceBulkRemovalActionRequest request);

    /// <summary>
    /// Sends a push authentication request to the SafeID mobile application.
    /// Push Authentication Requests cover authentication to online services in real time and emergency authentication
    /// for offline logins when PING PwO is selected as a factor.
    /// </summary>
    /// <param name="organisationUuid">The Uuid of the organisation to send the push authentication request to</param>
    /// <param name="identity">The user identity to send the push authentication request to.</param>
    /// <param name="pushAuthenticaionRequestId">The unique push auth request id for the request.</param>
    /// <param name="safeIdTokenServiceUrl">The safeid token url used for push auth to online services (real time auth on try to login).</param>
    /// <param name="stsUrl">The safeid sts url used for emergency offline login in case of losing access to normal IDP</param>
    /// <param name="tokenAuth">Prompt mobile user for 'Always' or '1-tap' to allow access to the service.</param>
    /// <param name="pinRetry">Prompt mobile user to reply to request with PIN.</param>
    /// <param name="pushAuthenticationExpiry">The 7 day expiry date for PwO based push authentication requests.</param>
    /// <param name="tokenOwnershipIdBySerialNumber">Dictionary containing tokens to be used SafeId factors combination for push auth. Can be either both PwO, both Real Time or a mix of both.</param>
    /// <returns></returns>
    /// <exception cref="SafeIdMobileAppNotRegesteredExpection">Thrown if SafeId Mobile app not registered to this user</exception>
    Task<bool> SendPushAuthenticationRequest(Guid organisationUuid,
                                             string identity,
                                             string pushAuthenticaionRequestId,
                                             string safeIdTokenServiceUrl,
                                             string stsUrl,
                                             string tokenAuth,
                                             int pinRetry,
                                             DateTime pushAuthenticationExpiry,
                                             Dictionary<string, string> tokenOwnershipIdBySerialNumber);

    /// <summary>
    /// Gets the user's devices.
    /// </summary>
    /// <param name="organisationUuid">The organisation UUID that this identity belongs to.</param>
    /// <param name="userIdentity">The identity to check user devices for.</param>
    /// <returns>A dictionary where the key is an integer, and the value is a string.
    /// The key may represent a unique identifier or index, while the value typically represents associated data or a description.</returns>
    Task<Dictionary<int, string>> GetUserDevices(Guid organisationUuid, string userIdentity);

    /// <summary>
    /// Removes user identity and all tokens associated with this user from the specified device.
    /// </summary>
    /// <param name="organisationUuid">The organisation UUID that this identity belongs to.</param>
    /// <param name="userDeviceId">The identifier for user device where tokens should be removed.</param>
    /// <param name="identity">The identity of the user who's tokens need to be removed.</param>
    Task RemoveVerifiedIdentityAndAssociatedTokensFromDevice(Guid organisationUuid,int userDeviceId, string identity);
}
