/*
 * Returns a page of an organisation's identity sources, leaving out LocalIdentitySource instances,
 * with each source's user subscription loaded.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class IdentitySourceFilterPaginatedSpecification : Specification<IdentitySource>
{
    public IdentitySourceFilterPaginatedSpecification(int skip, int take, int orgId)
    {
        // The is test checks the runtime type, so subclasses of LocalIdentitySource are left out
        // as well.
        Query.Where(i => i.OrgId == orgId && !(i is LocalIdentitySource))
            .Skip(skip)
            .Take(take);
        Query.Include(x => x.UserSubscription);
    }
}
