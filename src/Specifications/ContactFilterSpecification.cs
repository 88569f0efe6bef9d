/*
 * Filters contacts to one org the same way as the paginated query, but without Skip or Take.
 */
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class ContactFilterSpecification : Specification<Contact>
{
    public ContactFilterSpecification(int orgId)
    {
        Query
            .Where(x => x.OrgId == orgId);
    }
}
