/*
 * Bundles a delta link string with the list of group member changes returned alongside it.
 */
using ApplicationCore.Entities;

namespace ApplicationCore.Results;

public class AzureAdGetIdentitySourceGroupMembershipChangesResult
{
    public string DeltaLink { get; set; }

    public List<IdentitySourceGroupMemberChange> MemberChanges { get; set; }
}
