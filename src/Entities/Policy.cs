using ApplicationCore.Authorization;
using ApplicationCore.Enums;
using ApplicationCore.Interfaces;

namespace ApplicationCore.Entities;

/// <summary>
/// Base of every policy kind; all kinds are stored together, told apart by PolicyType.
/// Policies are top-level objects of an organisation (created only with a system scope claim), so
/// only a system scope permission reaches them.
/// </summary>
public class Policy : IObjectAuthPropertyCheck
{
    protected Policy()
    {
    }

    public Policy(PolicyType policyType, int orgId, string name, string description, PolicyStatus status)
    {
        PolicyType = policyType;
        OrgId = orgId;
        Name = name;
        Description = description;
        Status = status;
    }

    public int PolicyId { get; set; }

    public PolicyType PolicyType { get; set; }

    public int OrgId { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public PolicyStatus Status { get; set; }

    /// <summary>
    /// True for the policy made with a new organisation (the GetDefault... factories).
    /// </summary>
    public bool IsDefault { get; set; }

    public string GetAuthObjectType()
    {
        return "POL";
    }

    public string GetAuthObjectId()
    {
        return PolicyId.ToString();
    }

    public string GetAuthObjectOrgId()
    {
        return OrgId.ToString();
    }

    public Task<bool> IsObjectWithinPermissionScope(List<PermissionScope> permissionScopes)
    {
        return PermissionScope.AnyIsSystemScope(permissionScopes);
    }
}
