/*
 * Selects the PIN policies of the given organisation whatever their identity source, with no
 * related data loaded.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
namespace ApplicationCore.Specifications;
internal class PinPolicyByOrgIdSpecification : Specification<PinPolicy>
   
{
    public PinPolicyByOrgIdSpecification(int orgId)
    {
        Query
            .Where(x => x.OrgId == orgId);                                             
    }
}
