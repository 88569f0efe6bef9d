namespace ApplicationCore.Entities;

public class GroupMembershipUpdateSubscription
{
}
