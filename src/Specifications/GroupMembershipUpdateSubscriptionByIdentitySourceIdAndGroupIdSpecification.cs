/*
 * Selects the group membership update subscriptions linked to the given group id; no identity
 * source condition is applied.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;
public class GroupMembershipUpdateSubscriptionByIdentitySourceIdAndGroupIdSpecification : Specification<GroupMembershipUpdateSubscription>
{
    public GroupMembershipUpdateSubscriptionByIdentitySourceIdAndGroupIdSpecification(int groupId)
    {
        Query.Where(x => x.GroupId == groupId);
    }
}
