using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

public class UserPasswordPolicy : Policy
{
    public UserPasswordPolicy(int orgId, string name, string description, PolicyStatus status) : base(
        PolicyType.Password, orgId, name, description, status)
    {
    }

    private UserPasswordPolicy()
    {
    }

    /// <summary>
    /// The policy a new organisation starts with; it is saved through organisation.Policies.
    /// </summary>
    public static UserPasswordPolicy GetDefaultUserPasswordPolicy(Organisation organisation)
    {
        return new UserPasswordPolicy(organisation.OrgId, "Default Password Policy", "Default password policy", PolicyStatus.Enabled)
        {
            IsDefault = true
        };
    }
}
