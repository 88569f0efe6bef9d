/*
 * Fetches one organisation by OrgId with its IdentitySources and Policies collections eagerly
 * loaded.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;
public class OrganisationWithIdentitySourcesAndPoliciesByOrgIdSpecification : Specification<Organisation>
{
    public OrganisationWithIdentitySourcesAndPoliciesByOrgIdSpecification(int orgId)
    {
        // The ! after the first Include only silences a nullable warning and has no effect at run
        // time.
        Query.
            Where(x => x.OrgId == orgId).
            Include(x => x.IdentitySources)!.
            Include(x => x.Policies);

    }
}
