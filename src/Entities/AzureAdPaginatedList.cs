namespace ApplicationCore.Entities;

/// <summary>
/// This class represents a paginated list of objects contained in Azure active directory.
/// </summary>
public class AzureAdPaginatedList<T> where T : AzureAdObject
{
    public AzureAdPaginatedList()
    {
        AzureAdObjects = new List<T>();
    }

    /// <summary>
    /// Represents a list of objects contained in Azure active directory.
    /// </summary>
    public List<T> AzureAdObjects { get; set; }

    /// <summary>
    /// A token representing the start of the next set of objects to be contained in the paginated list.
    /// </summary>
    public string SkipToken { get; set; }
}
