/*
 * Selects the grid card token policies that belong to the given organisation id, with no related
 * data loaded.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;
public class GridCardTokenPolicyByOrgIdSpecification : Specification<GridCardTokenPolicy>
{
    public GridCardTokenPolicyByOrgIdSpecification(int orgId)
    {
        Query.Where(x => x.OrgId == orgId);
    }
}
