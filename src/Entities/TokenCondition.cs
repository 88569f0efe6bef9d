namespace ApplicationCore.Entities;

/// <summary>
/// The physical condition of a token (for example lost or damaged); the one marked
/// DefaultCondition is given to newly imported tokens.
/// </summary>
public class TokenCondition
{
    public int TokenConditionId { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// False blocks assigning and activating tokens in this condition.
    /// </summary>
    public bool CanBeAssigned { get; set; }

    public bool DefaultCondition { get; set; }
}
