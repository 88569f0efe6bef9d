/*
 * Returns one page of an org's contacts.
 */
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class ContactFilterPaginatedSpecification : Specification<Contact>
{
    public ContactFilterPaginatedSpecification(int skip, int take, int orgId)
    {
        _ = Query
            .Where(x => x.OrgId == orgId)
            .Skip(skip).Take(take);
    }
}
