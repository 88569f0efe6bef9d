namespace ApplicationCore.Entities;

/// <summary>
/// One page of Salesforce objects, as requested by page size and page number.
/// </summary>
public class SalesForcePaginatedList<T>
{
    public SalesForcePaginatedList()
    {
        SalesForceObjects = new List<T>();
    }

    public List<T> SalesForceObjects { get; set; }
}
