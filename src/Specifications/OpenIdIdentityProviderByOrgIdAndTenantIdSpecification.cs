/*
 * Selects an organisation's OpenID providers by tenant id.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
namespace ApplicationCore.Specifications;
public class OpenIdIdentityProviderByOrgIdAndTenantIdSpecification : Specification<OpendIdIdentityProvider>
   
{
    public OpenIdIdentityProviderByOrgIdAndTenantIdSpecification(int orgId, string tenantId)
    {
        // Contains is a substring test, so a provider matches when the tenant id appears anywhere
        // in its OpenIdConfigurationEndpoint string.
        Query
            .Where(i => i.OrgId == orgId && i.OpenIdConfigurationEndpoint.Contains(tenantId));
    }
}
