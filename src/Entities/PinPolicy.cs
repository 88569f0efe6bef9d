using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

/// <summary>
/// Server PIN rules for an organisation, or for one identity source when IdentitySourceId is set.
/// </summary>
public class PinPolicy : Policy
{
    protected PinPolicy()
    {
    }

    public PinPolicy(int orgId, string name, string description, PolicyStatus status)
        : base(PolicyType.PinPolicy, orgId, name, description, status)
    {
    }

    public int? IdentitySourceId { get; set; }

    /// <summary>
    /// Days a PIN stays valid; 0 means it never has to be changed.
    /// </summary>
    public int PinLifeTimeInDays { get; set; }

    public static PinPolicy GetDefaultPinPolicy(Organisation organisation)
    {
        return new PinPolicy(organisation.OrgId, "Default PIN Policy", "Default PIN policy", PolicyStatus.Enabled)
        {
            IsDefault = true,
            PinLifeTimeInDays = 0
        };
    }
}
