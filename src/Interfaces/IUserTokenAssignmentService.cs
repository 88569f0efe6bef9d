using ApplicationCore.Entities;
using ApplicationCore.EventArguments;
using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace ApplicationCore.Interfaces;

/// <summary>
/// Assigns, unassigns, activates and provisions tokens for users in Azure AD (Entra), Okta,
/// Salesforce and Ralmefen, and in SafeID itself. Provisioning can be by QR code, by email or by
/// installing on the SafeID App, and FIDO, Diamond and RFID tokens are handled here as well.
/// </summary>
public interface IUserTokenAssignmentService
{
    /// <summary>
    /// Raised during bulk operations so callers can follow their progress.
    /// </summary>
    event EventHandler<ProgressEventArgs> OnTaskProgress;
    /// <summary>
    /// Operator driven assignment, with a request object that carries the details.
    /// </summary>
    Task AssignTokenToUser(OperatorTokenAssignmentRequest request);
    Task UnassignTokenFromUser(OperatorTokenUnassignmentRequest request);
    /// <summary>
    /// The Azure AD methods sit beside the generic ones. Each takes its own request type, so calls
    /// for one identity provider cannot be sent to another by mistake.
    /// </summary>
    Task AssignTokenToAzureAdUser(AzureAdTokenAssignmentRequest azureTokenAssignmentRequest);
    Task UnassignTokenFromAzureAdUser(AzureAdTokenUnassignmentRequest azureAdTokenUnassignmentRequest);
    /// <summary>
    /// Bulk methods return nothing, so their progress is only reported through OnTaskProgress.
    /// </summary>
    Task BulkAdTokenAssignment(AzureAdBulkTokenAssignmentRequest azureAdBulkTokenAssignmentRequest);
    Task BulkAdTokenActivation(AzureAdBulkTokenActivationRequest azureAdBulkTokenActivationRequest);
    /// <summary>
    /// Activates an assignment that already exists.
    /// </summary>
    Task ActivateToken(TokenActivationRequest tokenActivationRequest);
    Task BulkAdTokenUnassignment(AzureAdBulkTokenUnassignmentRequest azureAdBulkTokenUnassignmentRequest);
    /// <summary>
    /// The QR code is for the SafeID App and is produced for an Azure AD assignment.
    /// </summary>
    Task GenerateAdTokenSafeIdQrCode(AzureAdTokenSafeIdQrCodeRequest request);

    /// <summary>
    /// Unassigns a token from a user in Okta.
    /// </summary>
    /// <param name="oktaTokenUnassignmentRequest">The perameters to unassign the token from the okta user</param>
    /// <returns></returns>
    Task UnassignTokenFromOktaUser(OktaTokenUnassignmentRequest oktaTokenUnassignmentRequest);

    /// <summary>
    /// Assigns a token to a user in Okta.
    /// </summary>
    /// <param name="oktaTokenAssignmentRequest">The paramaters to assign a token to a user in okta.</param>
    /// <returns></returns>
    Task AssignTokenToOktaUser(OktaTokenAssignmentRequest oktaTokenAssignmentRequest);

    /// <summary>
    /// Gets a list of tokens assigned to a user from Okta.
    /// </summary>
    /// <param name="oktaIdentitySource">The Okta Identity source that the user exists on</param>
    /// <param name="oktaUserId"></param>
    /// <returns></returns>
    Task<List<OktaFactor>> GetOktaUserTokens(OktaIdentitySource oktaIdentitySource, string oktaUserId);

    /// <summary>
    /// Assigns multiple tokens to users inside of Okta.
    /// </summary>
    /// <param name="oktaBulkTokenAssignmentRequest">The paramaters to assign multiple tokens to users inside oOkta.</param>
    /// <returns></returns>
    Task BulkOktaTokenAssignment(OktaBulkTokenAssignmentRequest oktaBulkTokenAssignmentRequest);

    /// <summary>
    /// Unassigns multiple tokens from users inside of Okta.
    /// </summary>
    /// <param name="oktaBulkTokenUnassignmentRequest">The paramaters to unassign multiple tokens from users.</param>
    /// <returns></returns>
    Task BulkOktaTokenUnassignment(OktaBulkTokenUnassignmentRequest oktaBulkTokenUnassignmentRequest);
    /// <summary>
    /// The Okta QR methods work like the Azure AD ones and only differ in the identity source.
    /// </summary>
    Task GenerateOktaSafeIdQrCode(OktaTokenSafeIdQrCodeRequest oktaTokenSafeIdQrCodeRequest);
    /// <summary>
    /// Sends the QR code by email instead of returning it.
    /// </summary>
    Task EmailAdTokenSafeIdQrCode(AzureAdTokenSafeIdQrCodeEmailRequest azureAdTokenSafeIdQrCodeEmailRequest);
    Task EmailOktaSafeIdQrCode(OktaTokenSafeIdQrCodeEmailRequest oktaTokenSafeIdQrCodeEmailRequest);
    /// <summary>
    /// Install and remove go through the SafeID App cloud service, for the Azure AD user.
    /// </summary>
    Task InstallAdTokenOnSafeIdApp(AzureAdTokenSafeIdAppTokenInstallRequest azureAdTokenSafeIdAppInstallRequest);
    Task RemoveAdTokenFromSafeIdApp(AzureAdTokenSafeIdAppTokenRemovalRequest azureAdTokenSafeIdAppTokenRemovalRequest);
    /// <summary>
    /// These do the same for Okta users.
    /// </summary>
    Task InstallOktaTokenOnSafeIdApp(OktaTokenSafeIdAppTokenInstallRequest oktaTokenSafeIdAppTokenInstallRequest);
    Task RemoveOktaTokenFromSafeIdApp(OktaTokenSafeIdAppTokenRemovalRequest oktaTokenSafeIdAppTokenRemovalRequest);

    /// <summary>
    /// Retrieves the list of tokens assigned to a SalesForce user.
    /// </summary>
    /// <param name="salesForceIdentitySource">The SalesForce Identity source that the user exists on</param>
    /// <param name="salesForceUserId"></param>
    /// <returns></returns>
    Task<List<SalesForceToken>> GetSalesForceUserTokens(SalesForceIdentitySource salesForceIdentitySource, string salesForceUserId);

    /// <summary>
    /// Unassigns a token from a user in SalesForce.
    /// </summary>
    /// <param name="salesForceTokenUnassignmentRequest">The perameters to unassign the token from the SalesForce user</param>
    /// <returns></returns>
    Task UnassignTokenFromSalesForceUser(SalesForceTokenUnassignmentRequest salesForceTokenUnassignmentRequest);

    /// <summary>
    /// Assigns a token to a user in SalesForce.
    /// </summary>
    /// <param name="salesForceTokenAssignmentRequest">The paramaters to assign a token to a user in SalesForce.</param>
    /// <returns></returns>
    Task AssignTokenToSalesForceUser(SalesForceTokenAssignmentRequest salesForceTokenAssignmentRequest);

    /// <summary>
    /// Assigns multiple tokens to users inside of SalesForce.
    /// </summary>
    /// <param name="salesForceBulkTokenAssignmentRequest">The paramaters to assign multiple tokens to users inside SalesForce.</param>
    /// <returns></returns>
    Task BulkSalesForceTokenAssignment(SalesForceBulkTokenAssignmentRequest salesForceBulkTokenAssignmentRequest);

    /// <summary>
    /// Unassigns multiple tokens from users inside of SalesForce.
    /// </summary>
    /// <param name="salesForceBulkTokenUnassignmentRequest">The paramaters to unassign multiple tokens from users.</param>
    /// <returns></returns>
    Task BulkSalesForceTokenUnassignment(SalesForceBulkTokenUnassignmentRequest salesForceBulkTokenUnassignmentRequest);
    /// <summary>
    /// These are the Salesforce versions of the QR, email and SafeID App install and remove
    /// methods.
    /// </summary>
    Task GenerateSalesForceSafeIdQrCode(SalesForceTokenSafeIdQrCodeRequest salesForceTokenSafeIdQrCodeRequest);
    Task EmailSalesForceSafeIdQrCode(SalesForceTokenSafeIdQrCodeEmailRequest salesForceTokenSafeIdQrCodeEmailRequest);
    Task InstallSalesForceTokenOnSafeIdApp(SalesForceTokenSafeIdAppTokenInstallRequest salesForceTokenSafeIdAppTokenInstallRequest);
    Task RemoveSalesForceTokenFromSafeIdApp(SalesForceTokenSafeIdAppTokenRemovalRequest salesForceTokenSafeIdAppTokenRemovalRequest);

    /// <summary>
    /// Uses paging. pageSize sets the number of records and pageRequested picks the page.
    /// </summary>
    Task<SalesForcePaginatedList<SalesForceToken>> GetSalesForceTokens(SalesForceIdentitySource salesForceIdentitySource, string query, int pageSize, int pageRequested);

    /// <summary>
    /// Syncs the identity source's OATH tokens.
    /// </summary>
    Task SyncIdentitySourceOathTokens(IdentitySourceOathTokensSyncRequest syncRequest);
    /// <summary>
    /// These methods do not depend on the identity provider, and each one works from a token
    /// assignment request.
    /// </summary>
    Task UnassignToken(TokenUnassignmentRequest unassignmentRequest);
    Task GenerateQrCode(TokenAssignmentQrCodeRequest tokenAssignmentQrCodeRequest);
    /// <summary>
    /// Activates the assignment that the request names.
    /// </summary>
    Task Activate(TokenAssignmentActivationRequest activationRequest);
    Task EmailQrCode(TokenAssignmentQrCodeEmailRequest tokenAssignmentQrCodeEmailRequest);
    Task SafeIdAppTokenRemoval(TokenAssignmentSafeIdAppTokenRemovalRequest tokenAssignmentSafeIdAppTokenRemovalRequest);
    /// <summary>
    /// Installs the assignment's token on the SafeID App.
    /// </summary>
    Task SafeIdAppInstall(TokenAssignmentSafeIdAppTokenInstallRequest tokenAssignmentSafeIdAppTokenInstallRequest);

    /// <summary>
    ///  Gets a request for make credentials for an Azure user.
    /// </summary>
    /// <param name="request">Request containing a make credential request details from a FIDO authenticator</param>
    /// <returns>A FidoMakeCredential request representing the assignment operation to be performed on another endpoint.</returns>
    Task<FidoMakeCredentialRequest> GetAzureFidoMakeCredentialDataRequest(AzureAdGetFidoMakeCredentialDataRequest request);

    /// <summary>
    ///  Completes an AzureFido Token assignment.
    /// </summary>
    /// <param name="request">Request containing a make credential response for a FIDO authenticator</param>
    /// <returns></returns>
    Task CompleteAzureFidoTokenAssignment(AzureAdFidoTokenAssignmentRequest request);

    /// <summary>
    ///  Checkfor Azure user.
    /// </summary>
    /// <param name="request">Request containing a make credential request details from a FIDO authenticator</param>
    /// <returns>A FidoMakeCredential request representing the assignment operation to be performed on another endpoint.</returns>
    Task<object> TokenCanBeAssigned(TokenCanBeAssignedRequest request);

    /// <summary>
    ///  Completes an unassignment of an Azure FIDO token assignment.
    /// </summary>
    /// <param name="request">Request containing an unassign request for a FIDO authenticator</param>
    /// <returns></returns>
    Task UnassignFidoTokenFromAdUser(AzureAdFidoTokenUnassignmentRequest request);

    /// <summary>
    /// Sync all tokens belonging to an Identity Source.
    /// </summary>
    /// <param name="syncRequest">Identity Source sync request.</param>
    Task SyncIdentitySourceFidoTokens(IdentitySourceFidoTokensSyncRequest syncRequest);

    /// <summary>
    /// Creates an assignment operation for the ids platform to remove all the user token assignments for a token
    /// with a given serial number and token product id.
    /// </summary>
    /// <param name="token">The token whose assignments are removed.</param>
    /// <param name="userIdMakingRequest">The id of the user making the request</param>
    /// <returns>Created Operation Id.</returns>
    Task<RemoveAllTokenAssignmentsFromTokenResult> RemoveAllTokenAssignmentsFromToken(Token token, List<IdentitySource> identitySources, bool removeTokenFromIdsInventory, string userIdMakingRequest, int? azureKeyVaultId);

    /// <summary>
    ///  Gets a request for the merge operation of an Azure user.
    /// </summary>
    /// <param name="request">Request containing a request details from a DiamondSeed authenticator</param>
    /// <returns>A SeedBurnRequest request representing the assignment operation to be performed on another endpoint.</returns>
    Task<AzureDiamondSeedBurnRequest> GetAzureDiamondSeedBurnRequest(AzureAdGetAzureDiamondSeedBurnRequest request);

    /// <summary>
    ///  Completes an AzureDiamond Token assignment.
    /// </summary>
    /// <param name="request">Request containing a response from the DiamondSeed authenticator, used to complete the merge operation</param>
    /// <returns></returns>
    Task CompleteAzureDiamondTokenAssignment(AzureAdDiamondTokenAssignmentRequest request);

    /// <summary>
    ///  Gets a request for the merge operation of an Azure user.
    /// </summary>
    /// <param name="request">Request containing a request details from a DiamondSeed authenticator</param>
    /// <returns>A SeedBurnRequest request representing the assignment operation to be performed on another endpoint.</returns>
    Task<AzureDiamondQrSeedBurnRequest> GetAzureDiamondSeedBurnRequestUsingQrCode(AzureAdGetAzureDiamondQrSeedBurnRequest request);

    /// <summary>
    ///  Completes an AzureDiamond Token assignment.
    /// </summary>
    /// <param name="request">Request containing a response from the DiamondSeed authenticator, used to complete the merge operation</param>
    /// <returns></returns>
    Task CompleteAzureDiamondTokenAssignmentQrVersion(AzureAdDiamondTokenAssignmentQrVersionRequest request);

    /// <summary>
    /// Resyncs TOTP tokens in bulk for Azure AD users.
    /// </summary>
    Task AzureBulkTotpTokenSync(AzureAdBulkTokenResyncRequest resyncRequest);

    /// <summary>
    /// Moves Entra identity sources over to the newer API.
    /// </summary>
    Task MigrateEntraIdsToNewApi(EntraIdentitySourceApiMigrationRequest request);

    /// <summary>
    /// Registers an RFID token for a user, with permissions checked.
    /// </summary>
    Task RegisterRfidToken(RfidTokenRegistrationRequest request);

    /// <summary>
    /// Assigns a token to a Ralmefen user.
    /// </summary>
    /// <param name="request">The request to assign a token to a Ralmefen user.</param>
    /// <returns></returns>
    Task AssignRalmefenToken(RalmefenTokenAssignmentRequest request);

    /// <summary>
    /// Unassigns a token from a Ralmefen user.
    /// </summary>
    /// <param name="request">The request to unassign a token from a Ralmefen user.</param>
    /// <returns></returns>
    Task UnassignRalmefenToken(RalmefenTokenUnassignmentRequest request);

    /// <summary>
    /// Registers the token and then creates the assignment, without checking caller permissions.
    /// uid and pin may be null.
    /// </summary>
    Task<TokenAssignment> RegisterRfidTokenNoPermissionsCheck(int orgId, int identitySourceId, string userUuid, int tokenProductId, string serialNumber, string? uid, string? pin, bool activated);
    /// <summary>
    /// Assigns an RFID token that is already in inventory. The activated flag sets whether the
    /// assignment starts out active.
    /// </summary>
    Task<TokenAssignment> AssignRfidTokenNoPermissionsCheck(int orgId, int identitySourceId, string userUuid, string serialNumber, string? pin, bool activated);
    /// <summary>
    /// Registers a device fingerprint token from its secret and assigns it, without checking caller
    /// permissions.
    /// </summary>
    Task<TokenAssignment> RegisterDeviceFingerprintTokenNoPermissionsCheck(int orgId, int identitySourceId, string userUuid, string serialNumber, byte[] secret, string? pin, bool activated);
    /// <summary>
    /// Assigns a device fingerprint token that already exists, without checking caller permissions.
    /// </summary>
    Task<TokenAssignment> AssignDeviceFingerprintTokenNoPermissionsCheck(int orgId, int identitySourceId, string userUuid, string serialNumber, string? pin, bool activated);
}
