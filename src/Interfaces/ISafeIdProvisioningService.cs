/*
 * Contract that returns a user's token data as bytes for an organisation.
 */
namespace ApplicationCore.Interfaces;

public interface ISafeIdProvisioningService
{
    Task<byte[]> GetSafeIdProvisioningServiceUserTokenData(byte[] encryptionKey, int orgId, string upn, List<string> installedTokens);
}
