/*
 * Selects an organisation's RFID token policies for one identity source and eagerly loads each
 * policy's IdentitySource.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
namespace ApplicationCore.Specifications;
public class RfidTokenPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification : Specification<RfidTokenPolicy>
   
{
    public RfidTokenPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification(int orgId, int? identitySourceId)
    {
        // Both conditions must hold; under C# equality a null identitySourceId matches only the
        // policies whose IdentitySourceId is also null.
        Query.
            Where(i => i.OrgId == orgId && i.IdentitySourceId == identitySourceId).
            Include(x => x.IdentitySource);
    }
}
