/*
 * Finds grid card token policies for one organisation and one identity source, and loads that
 * identity source.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;
public class GridCardTokenPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification : Specification<GridCardTokenPolicy>
{
    public GridCardTokenPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification(int orgId, int? identitySourceId)
    {
        // A null identitySourceId matches policies that have no identity source.
        Query.Where(i => i.OrgId == orgId && i.IdentitySourceId == identitySourceId);
        Query.Include(x => x.IdentitySource);
    }
}
