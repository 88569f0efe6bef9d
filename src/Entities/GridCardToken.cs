namespace ApplicationCore.Entities;

public class GridCardToken
{
}
