namespace ApplicationCore.Entities;

/// <summary>
/// The single counter row from which organisation numbers are made; Organisation holds the last
/// number handed out.
/// </summary>
public class CounterOrganisation
{
    public int Id { get; set; }
    public int Counter { get; set; }
    public int Organisation { get; set; }
}
