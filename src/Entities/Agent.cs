using ApplicationCore.Authorization;
using ApplicationCore.Enums;
using ApplicationCore.Interfaces;

namespace ApplicationCore.Entities;

/// <summary>
/// A program of an organisation that calls in with OAuth2 client credentials; the kinds are stored
/// together, told apart by AgentType. Only a salt and a PBKDF2 hash of the client secret are kept.
/// Agents are top-level objects of an organisation, so only a system scope permission reaches them.
/// </summary>
public abstract class Agent : IObjectAuthPropertyCheck
{
    protected Agent()
    {
    }

    protected Agent(AgentType agentType, int orgId, string oAuth2ClientId, string name, byte[] secretSalt, byte[] secretHash)
    {
        AgentType = agentType;
        OrgId = orgId;
        OAuth2ClientId = oAuth2ClientId;
        Name = name;
        SecretSalt = secretSalt;
        SecretHash = secretHash;
    }

    public int AgentId { get; set; }
    public AgentType AgentType { get; set; }
    public int OrgId { get; set; }
    public string OAuth2ClientId { get; set; }
    public string Name { get; set; }
    public byte[] SecretSalt { get; set; }
    public byte[] SecretHash { get; set; }

    /// <summary>
    /// Set by the agent after registration; null until then.
    /// </summary>
    public byte[] EncryptionKey { get; set; }

    /// <summary>
    /// The service providers assigned to the agent (through ServiceProviderAgent).
    /// </summary>
    public List<ServiceProvider> ServiceProviders { get; set; }

    public string GetAuthObjectType()
    {
        return "AG";
    }

    public string GetAuthObjectId()
    {
        return AgentId.ToString();
    }

    public string GetAuthObjectOrgId()
    {
        return OrgId.ToString();
    }

    public Task<bool> IsObjectWithinPermissionScope(List<PermissionScope> permissionScopes)
    {
        return PermissionScope.AnyIsSystemScope(permissionScopes);
    }
}
