/*
 * Selects all of an organisation's identity sources except LocalIdentitySource ones, unpaged and
 * without related data.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class IdentitySourceFilterSpecification : Specification<IdentitySource>
{
    public IdentitySourceFilterSpecification(int orgId)
    {
        Query.Where(i => i.OrgId == orgId && !(i is LocalIdentitySource));
    }
}
