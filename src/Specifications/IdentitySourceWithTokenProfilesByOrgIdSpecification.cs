/*
 * Selects all identity sources of one organisation, local ones included, with each source's token
 * profiles loaded.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;
public class IdentitySourceWithTokenProfilesByOrgIdSpecification : Specification<IdentitySource>
{
    public IdentitySourceWithTokenProfilesByOrgIdSpecification(int orgId)
    {
        Query.Where(x => x.OrgId == orgId);
        Query.Include(x => x.TokenProfiles);
    }
}
