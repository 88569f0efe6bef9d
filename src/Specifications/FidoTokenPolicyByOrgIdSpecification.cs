/*
 * Selects the Fido token policies that belong to the given organisation id, with no related data
 * loaded.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;
public class FidoTokenPolicyByOrgIdSpecification : Specification<FidoTokenPolicy>
{
    public FidoTokenPolicyByOrgIdSpecification(int orgId)
    {
        Query.Where(x => x.OrgId == orgId);
    }
}
