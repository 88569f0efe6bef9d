using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

/// <summary>
/// Specification for retrieving a single identity source with its UserSubscription included.
/// </summary>
public class IdentitySourceWithUserSubscriptionSpecification : Ardalis.Specification.Specification<IdentitySource>
{
    /// <summary>
    /// Matches on the identity source key alone, so the caller must check the organisation; the
    /// subscription is loaded with it.
    /// </summary>
    public IdentitySourceWithUserSubscriptionSpecification(int identitySourceId)
    {
        Query
            .Where(i => i.IdentitySourceId == identitySourceId)
            .Include(x => x.UserSubscription);
    }
}
