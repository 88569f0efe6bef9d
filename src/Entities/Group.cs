namespace ApplicationCore.Entities;

public class Group
{
}
