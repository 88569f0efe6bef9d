namespace ApplicationCore.Entities;

public class AgentInstruction
{
}
