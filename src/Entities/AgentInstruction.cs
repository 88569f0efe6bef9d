using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

/// <summary>
/// What the agent does next in a login session; AgentActionType tells which subclass it is.
/// </summary>
public abstract class AgentInstruction
{
    protected AgentInstruction(AgentActionType agentActionType, ServiceProviderType? serviceProviderType)
    {
        AgentActionType = agentActionType;
        ServiceProviderType = serviceProviderType;
    }

    public AgentActionType AgentActionType { get; }
    public ServiceProviderType? ServiceProviderType { get; }
}
