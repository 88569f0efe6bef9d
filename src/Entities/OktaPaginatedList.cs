namespace ApplicationCore.Entities;

/// <summary>
/// One page of Okta objects; NextLink is passed back to get the following page (null on the last one).
/// </summary>
public class OktaPaginatedList<T>
{
    public OktaPaginatedList()
    {
        OktaObjects = new List<T>();
    }

    public List<T> OktaObjects { get; set; }

    public string NextLink { get; set; }
}
