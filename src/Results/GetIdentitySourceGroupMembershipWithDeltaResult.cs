/*
 * Pairs the full list of group members with an initial delta link.
 */
using ApplicationCore.Entities;

namespace ApplicationCore.Results;
public class GetIdentitySourceGroupMembershipWithDeltaResult
{
    public string InitialDeltaLink { get; set; }
    public List<IdentitySourceGroupMember> Members { get; set; }
}
