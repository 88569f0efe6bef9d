namespace ApplicationCore.Entities;

public class SalesForcePaginatedList<T>
{
}
