/*
 * Selects every role defined for the given organisation.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
namespace ApplicationCore.Specifications;
public class RoleByOrgId: Specification<Role>
   
{
    public RoleByOrgId(int orgId)
    {
        Query.Where(x => x.OrgId == orgId);
    }
}
