/*
 * Links a token assignment to a device fingerprint token and its activation and PIN state.
 */
namespace ApplicationCore.Entities;

public class AzureDeviceFingerprintTokenMethod
{
    public int TokenAssignmentId { get; set; }

    public int TokenId { get; set; }

    public string SerialNumber { get; set; }

    public bool Activated { get; set; }

    public bool PinSet { get; set; }
}
