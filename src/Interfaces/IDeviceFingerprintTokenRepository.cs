/*
 * Persists device fingerprint tokens: creation returns the token, and the lookup by identity
 * source id, user uuid and serial number returns the token paired with an int.
 */
using ApplicationCore.Entities;

namespace ApplicationCore.Interfaces;

public interface IDeviceFingerprintTokenRepository
{
    Task<DeviceFingerprintToken> CreateDeviceFingerprintToken(DeviceFingerprintToken deviceFingerprintToken);

    Task<Tuple<DeviceFingerprintToken, int>> GetDeviceFingerprintTokenByIdentitySouceIdAndUserUuidAndSerialNumber(
        int identitySourceId, string userUuid, string serialNumber);
}
