/*
 * Fetches one organisation by OrgId with its IdentitySources loaded; unlike
 * OrganisationWithIdentitySourcesAndPoliciesByOrgIdSpecification, it leaves Policies unloaded.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;
public class OrganisationWithIdentitySourcesByOrgIdSpecification : Specification<Organisation>
{
    public OrganisationWithIdentitySourcesByOrgIdSpecification(int orgId)
    {
        Query.
            Include(x => x.IdentitySources)!.
            Where(x => x.OrgId == orgId);
    }
}
