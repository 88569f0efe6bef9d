/*
 * Selects the push authentication policies belonging to the given organisation, with no related
 * data loaded.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
namespace ApplicationCore.Specifications;
public class PushAuthenticationPolicyByOrgIdSpecification : Specification<PushAuthenticationPolicy>
   
{
    public PushAuthenticationPolicyByOrgIdSpecification(int orgId)
    {
        Query.Where(x=>x.OrgId == orgId);
    }
}
