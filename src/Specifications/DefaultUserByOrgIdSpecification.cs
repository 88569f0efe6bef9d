/*
 * Selects an org's users flagged as the default user. How many match depends on the data.
 */
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class DefaultUserByOrgIdSpecification : Specification<User>
{
    public DefaultUserByOrgIdSpecification(int orgId)
    {
        _ = Query.Where(x => x.OrgId == orgId && x.DefaultUser == true);
    }
}
