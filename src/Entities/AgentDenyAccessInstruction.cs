/*
 * An instruction that tells the agent to refuse access and carries the message to show; its action
 * type is always DenyAccess.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

public class AgentDenyAccessInstruction : AgentInstruction
{
    public AgentDenyAccessInstruction(ServiceProviderType? serviceProviderType, string errorMessage)
        : base(AgentActionType.DenyAccess, serviceProviderType)
    {
        ErrorMessage = errorMessage;
    }

    public string ErrorMessage { get; }
}
