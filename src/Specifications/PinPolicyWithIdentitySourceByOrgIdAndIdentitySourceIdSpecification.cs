/*
 * Selects an organisation's PIN policies that are tied to one identity source.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
namespace ApplicationCore.Specifications;
public class PinPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification : Specification<PinPolicy>
   
{
    public PinPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification(int orgId, int? identitySourceId)
    {
        // Under C# equality a null identitySourceId matches only the policies whose
        // IdentitySourceId is also null.
        Query
            .Where(i => i.OrgId == orgId && i.IdentitySourceId == identitySourceId);
    }
}
