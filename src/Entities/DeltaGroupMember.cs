/*
 * Group member from a delta response; Removed is null when the JSON lacks @removed.
 */
using System.Text.Json.Serialization;

namespace ApplicationCore.Entities;

public class DeltaGroupMember
{
    public string Id { get; set; }
    [JsonPropertyName("@removed")]
    public string Removed { get; set; }
}
