/*
 * Finds an organization's token activation policies for one identity source and loads
 * IdentitySource. Because identitySourceId is nullable, a null argument is still compared against
 * IdentitySourceId rather than skipped.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class TokenActivationPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification : Specification<TokenActivationPolicy>
{
    public TokenActivationPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification(int orgId, int? identitySourceId)
    {
        Query
            .Where(i=> i.OrgId == orgId && i.IdentitySourceId == identitySourceId)
            .Include(x => x.IdentitySource);
    }
}
