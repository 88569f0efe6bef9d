namespace ApplicationCore.Entities;

public class CounterOrganisation
{
}
