using ApplicationCore.Authorization;
using ApplicationCore.Enums;
using ApplicationCore.Interfaces;

namespace ApplicationCore.Entities;

/// <summary>
/// A client through which users of one application sign in (EAM, OIDC, NPS extension client); the
/// kinds are stored together, told apart by ServiceProviderType. The GUID is the handle callers
/// use. Service providers are top-level objects of an organisation, so only a system scope
/// permission reaches them.
/// </summary>
public abstract class ServiceProvider : IObjectAuthPropertyCheck
{
    protected ServiceProvider()
    {
    }

    protected ServiceProvider(ServiceProviderType serviceProviderType, int orgId, string serviceProviderGuid,
        string name, int applicationId, string description)
    {
        ServiceProviderType = serviceProviderType;
        OrgId = orgId;
        ServiceProviderGuid = serviceProviderGuid;
        Name = name;
        ApplicationId = applicationId;
        Description = description;
    }

    public int ServiceProviderId { get; set; }
    public string ServiceProviderGuid { get; set; }
    public ServiceProviderType ServiceProviderType { get; set; }
    public int OrgId { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public int ApplicationId { get; set; }
    public Application Application { get; set; }
    public List<ServiceProviderAttribute> ServiceProviderAttributes { get; set; }

    /// <summary>
    /// The agents the provider is assigned to (through ServiceProviderAgent).
    /// </summary>
    public List<Agent> Agents { get; set; }

    public string GetAuthObjectType()
    {
        return "SP";
    }

    public string GetAuthObjectId()
    {
        return ServiceProviderId.ToString();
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
