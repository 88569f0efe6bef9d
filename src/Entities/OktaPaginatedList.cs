namespace ApplicationCore.Entities;

/// <summary>
/// Declares no members, so T has no effect on instances.
/// </summary>
public class OktaPaginatedList<T>
{
}
