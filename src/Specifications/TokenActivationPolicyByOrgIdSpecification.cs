/*
 * Selects token activation policies for one organization id. The class is internal, so only its
 * own assembly can build it.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

internal class TokenActivationPolicyByOrgIdSpecification : Specification<TokenActivationPolicy>
{
    public TokenActivationPolicyByOrgIdSpecification(int orgId)
    {
        Query
            .Where(x => x.OrgId == orgId);
    }
}
