/*
 * An instruction that lets the user through; it carries only the GrantAccess action and the
 * service provider type.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

public class AgentGrantAccessInstruction : AgentInstruction
{
    public AgentGrantAccessInstruction(ServiceProviderType? serviceProviderType)
        : base(AgentActionType.GrantAccess, serviceProviderType)
    {
    }
}
