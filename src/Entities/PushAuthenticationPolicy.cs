using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

public class PushAuthenticationPolicy : Policy
{
    /// <summary>
    /// The type is always PushAuthentication. The policy adds no settings to the base.
    /// </summary>
    public PushAuthenticationPolicy(int orgId, string name, string description, PolicyStatus status) : base(
        PolicyType.PushAuthentication, orgId, name, description, status)
    {
    }

    /// <summary>
    /// Private, so outside code must use the public constructor or the default factory.
    /// </summary>
    private PushAuthenticationPolicy()
    {
    }

    /// <summary>
    /// The policy a new organisation starts with; it is saved through organisation.Policies.
    /// </summary>
    public static PushAuthenticationPolicy GetDefaultPushAuthenticationPolicy(Organisation organisation)
    {
        return new PushAuthenticationPolicy(organisation.OrgId, "Default Push Authentication Policy", "Default push authentication policy", PolicyStatus.Enabled)
        {
            IsDefault = true
        };
    }
}
