namespace ApplicationCore.Entities;

public class IdentitySourceGroupMember
{
}
