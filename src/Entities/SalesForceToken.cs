using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

/// <summary>
/// A token record of a Salesforce user. Id is the Salesforce token id; TokenId and
/// TokenAssignmentId are filled from the local assignment and stay null when there is none.
/// </summary>
public class SalesForceToken
{
    public string Id { get; set; }

    public string UserId { get; set; }

    public SalesForceUser User { get; set; }

    public string SerialNumber { get; set; }

    public int? TokenId { get; set; }

    public int? TokenAssignmentId { get; set; }

    public TokenProductType TokenProductType { get; set; }

    public string TokenProductDisplayName { get; set; }

    public bool Activated { get; set; }

    public bool PinSet { get; set; }
}
