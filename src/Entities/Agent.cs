namespace ApplicationCore.Entities;

public class Agent
{
}
