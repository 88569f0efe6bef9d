using ApplicationCore.Authorization;
using ApplicationCore.Interfaces;

namespace ApplicationCore.Entities;

/// <summary>
/// A DNS domain of an organisation. Users signing in with name@FQDN are looked up in the identity
/// sources of the domain. Domains are top-level objects of an organisation, so only a system scope
/// permission reaches them.
/// </summary>
public class Domain : IObjectAuthPropertyCheck
{
    public int DomainId { get; set; }
    public int OrgId { get; set; }
    public string FQDN { get; set; }
    public List<Application> Applications { get; set; }
    public List<IdentityProvider> IdentityProviders { get; set; }
    public List<IdentitySource> IdentitySources { get; set; }

    public string GetAuthObjectType()
    {
        return "DOM";
    }

    public string GetAuthObjectId()
    {
        return DomainId.ToString();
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
