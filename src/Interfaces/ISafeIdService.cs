using ApplicationCore.Entities;
using ApplicationCore.Entities.Email;
using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace ApplicationCore.Interfaces;

/// <summary>
/// Handles SafeID App QR provisioning, pushing tokens to the app and removing them from it, for
/// single users and in bulk.
/// </summary>
public interface ISafeIdService
{
    /// <summary>
    /// SafeID App QR Code the user needs to scan in order to gain access to their Diamond token.
    /// Saves the myQR file to google cloud storage.
    /// </summary>
    Task SendQrCode(OathOtpToken oathOtpToken, OathOtpTokenProduct oathOtpTokenProduct, Organisation organisation, EmailAddress emailAddress, OtpTokenPolicy otpTokenPolicy, string accountName, string userUuid, string? password = null);

    /// <summary>
    /// SafeID App QR Code the user needs to scan in order to gain access to their Diamond token.
    /// </summary>
    GetQrCodeImageBase64StringResult GetQrCodeImageBase64String(OathOtpToken oathOtpToken, OathOtpTokenProduct oathOtpTokenProduct, Organisation organisation, string accountName, OtpTokenPolicy otpTokenPolicy, string userUuid);

    /// <summary>
    /// Registers this organisation's STS with SAS by using the registration code it was given.
    /// </summary>
    Task RegisterStsWithSas(int orgId, string registrationCode);

    /// <summary>
    /// Pushes the token to safeIdApp Service
    /// </summary>
    Task PushTokenToSafeIdAppService(OathOtpToken oathOtpToken, OathOtpTokenProduct oathOtpTokenProduct, Organisation organisation, EmailAddress emailAddress, OtpTokenPolicy otpTokenPolicy, string accountName, string userUuid, string sasIdentity, string? password = null);

    /// <summary>
    /// Removes token from safeIdApp on user's devices
    /// </summary>
    Task RemoveTokenFromAllAppsInSafeIdAppService(Organisation organisation, string userUuid, int tokenId);

    /// <summary>
    /// Returns one result for each token in the request, so failures can be reported one by one.
    /// </summary>
    Task<List<SafeIdServiceBulkTokenResult>> BulkSafeIdAppTokenInstall(SafeIdServiceBulkInstallActionRequest request);

    Task<List<SafeIdServiceBulkTokenResult>> BulkSafeIdAppTokenRemoval(SafeIdServiceBulkRemovalActionRequest request);

    /// <summary>
    /// Builds a QR password whose length and complexity come from the token policy settings.
    /// </summary>
    string GenerateRandomPassword(int qRPassLength, string qRPassComplexity);
}
