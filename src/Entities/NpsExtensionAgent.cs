/*
 * NPS extension agent: the public constructor passes AgentType.NpsExtension to Agent with the
 * organisation, OAuth2 client id, name, secret salt and hash.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

public class NpsExtensionAgent : Agent
{
    protected NpsExtensionAgent()
    {
    }

    public NpsExtensionAgent(int orgId, string oAuth2ClientId, string name, byte[] secretSalt, byte[] secretHash)
        : base(AgentType.NpsExtension, orgId, oAuth2ClientId, name, secretSalt, secretHash)
    {
    }
}
