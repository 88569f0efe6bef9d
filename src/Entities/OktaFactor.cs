namespace ApplicationCore.Entities;

/// <summary>
/// A factor (token) of an Okta user. Id is the Okta factor id; TokenId and TokenAssignmentId are
/// filled from the local assignment and stay null when there is none. Locally held token types
/// (RFID, device fingerprint, grid card) appear as factors without an Okta id.
/// </summary>
public class OktaFactor
{
    public string Id { get; set; }

    public string FactorType { get; set; }

    public string SerialNumber { get; set; }

    public int? TokenId { get; set; }

    public int? TokenAssignmentId { get; set; }

    public bool Activated { get; set; }

    public bool PinSet { get; set; }
}
