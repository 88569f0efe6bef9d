namespace ApplicationCore.Entities;

public class GridCardTokenPolicy
{
}
