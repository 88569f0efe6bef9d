using ApplicationCore.Authorization;
using ApplicationCore.Interfaces;

namespace ApplicationCore.Entities;

/// <summary>
/// An application of an organisation that users sign in to; its domains say which identity
/// sources its users are looked up in. Applications are top-level objects of an organisation, so
/// only a system scope permission reaches them.
/// </summary>
public class Application : IObjectAuthPropertyCheck
{
    public int ApplicationId { get; set; }
    public int OrgId { get; set; }
    public Organisation Organisation { get; set; }
    public string ApplicationName { get; set; }
    public string Description { get; set; }
    public string Message { get; set; }

    /// <summary>
    /// Marks the organisation's admin console application, whose users sign in locally.
    /// </summary>
    public bool AdminConsoleLocalLogin { get; set; }

    public List<Domain> Domains { get; set; }
    public List<ServiceProvider> ServiceProviders { get; set; }
    public List<WebWorkflowUICustomisation> WebWorkflowUICustomisations { get; set; }

    public string GetAuthObjectType()
    {
        return "APP";
    }

    public string GetAuthObjectId()
    {
        return ApplicationId.ToString();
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
