namespace ApplicationCore.Entities;

public class IdentitySourceGroupMemberChange
{
}
