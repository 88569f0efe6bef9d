/*
 * Looks up group membership update subscriptions by identity source id and identity source
 * subscription identifier, both of which must match.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;
public class GroupMembershipUpdateSubscriptionByIdentitySourceIdAndIdentitySourceSubscriptionIdentifierSpecification : Specification<GroupMembershipUpdateSubscription>
{
    public GroupMembershipUpdateSubscriptionByIdentitySourceIdAndIdentitySourceSubscriptionIdentifierSpecification(int identitySourceId, string subscriptionIdentifier)
    {
        // Unlike the domain lookups, no ToLower is applied, so letter case is compared as the
        // database compares it.
        Query.Where(x => x.IdentitySourceId == identitySourceId && x.IdentitySourceSubscriptionIdentifier == subscriptionIdentifier);
    }
}
