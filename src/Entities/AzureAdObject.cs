namespace ApplicationCore.Entities;

/// <summary>
/// This class represents an object in Azure active directory.
/// </summary>
public abstract class AzureAdObject
{
    public string Id { get; set; }
}
