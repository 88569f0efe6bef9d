/*
 * Selects every policy of the given organisation, using the paginated policy filter without its
 * paging.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
namespace ApplicationCore.Specifications;
public class PolicyFilterSpecification: Specification<Policy>
   
{
    public PolicyFilterSpecification(int orgId)
    {
        Query.Where(x=>x.OrgId == orgId);

    }
}
