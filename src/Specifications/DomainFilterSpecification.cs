/*
 * Selects all of an org's domains, without paging or related data.
 */
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class DomainFilterSpecification : Specification<Domain>
{
    public DomainFilterSpecification(int orgId)
    {
        Query.Where(x => x.OrgId == orgId);
    }
}
