/*
 * Declares the asynchronous agent contract: authorising an agent by OAuth2 client id and secret,
 * creating one within an organisation by name and AgentType, storing and reading back a raw byte
 * encryption key per client id, and assigning a service provider through a request object.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using System.Threading.Tasks;

namespace ApplicationCore.Interfaces
{
    public interface IAgentService
    {
        Task<AgentAuthorisationResult> AuthoriseAgent(string oauth2ClientId, string secret);

        Task<CreateAgentResult> CreateAgent(int orgId, string name, AgentType agentType);

        Task SetAgentEncryptionKey(string clientId, byte[] encryptionKey);

        Task<byte[]> GetAgentEncryptionKey(string clientId);

        Task<AssignAgentServiceProviderResult> AssignServiceProviderResult(AssignAgentServiceProviderRequest request);
    }
}
