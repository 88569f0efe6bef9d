/*
 * Loads one group by id with its membership subscription, for callers that need both from a single
 * query.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class GroupWithMembershipSubscriptionSpecification : Specification<Group>
{
    public GroupWithMembershipSubscriptionSpecification(int groupId)
    {
        Query.Where(x => x.GroupId == groupId);
        Query.Include(x => x.MembershipSubscription);
    }
}
