using System.Text.Json.Serialization;

namespace ApplicationCore.Entities;

/// <summary>
/// Represents a Group resource in azure.
///
/// https://learn.microsoft.com/en-us/graph/query-parameters
/// https://learn.microsoft.com/en-us/graph/delta-query-overview
/// https://learn.microsoft.com/en-us/graph/api/group-delta?view=graph-rest-1.0&tabs=http
/// </summary>
public class AzureAdResourceDataGroup : AzureAdResourceData
{
    [JsonPropertyName("members@delta")]
    public List<DeltaGroupMember> MembersAtDelta { get; set; }
}
