using System.Text.Json.Serialization;

namespace ApplicationCore.Entities;

/// <summary>
/// This class represents a resource in Azure active directory.
/// </summary>
public abstract class AzureAdResourceData
{
    [JsonPropertyName("@odata.type")]
    public string ODataType { get; set; }

    public string Id { get; set; }
}
