/*
 * Removes one user uuid from a group membership update subscription, and lists a subscription's
 * members as strings.
 */
namespace ApplicationCore.Interfaces;

public interface IIdentitySourceGroupMemberRepository
{
    Task DeleteIdentitySourceGroupMember(int GroupMembershipUpdateSubscriptionId, string UserUuid);

    Task<List<string>> GetGroupMembers(int groupMembershipUpdateSubscriptionId);
}
