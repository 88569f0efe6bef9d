using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

public class SafeIdProvisioningServiceAgent : Agent
{
    protected SafeIdProvisioningServiceAgent()
    {
    }

    /// <summary>
    /// The type is always SafeIdProvisioningService. The secret arrives only as salt and hash.
    /// </summary>
    public SafeIdProvisioningServiceAgent(int orgId, string oAuth2ClientId, string name, byte[] secretSalt, byte[] secretHash)
        : base(AgentType.SafeIdProvisioningService, orgId, oAuth2ClientId, name, secretSalt, secretHash)
    {
    }
}
