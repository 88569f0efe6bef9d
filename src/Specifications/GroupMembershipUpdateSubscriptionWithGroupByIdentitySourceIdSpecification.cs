/*
 * Lists every group membership update subscription of one identity source and loads the group each
 * one points to, so callers reach it without another query.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;
public class GroupMembershipUpdateSubscriptionWithGroupByIdentitySourceIdSpecification : Specification<GroupMembershipUpdateSubscription>
{
    public GroupMembershipUpdateSubscriptionWithGroupByIdentitySourceIdSpecification(int identitySourceId)
    {
        Query.Include(x => x.Group);
        Query.Where(x => x.IdentitySourceId == identitySourceId);
    }
}
