/*
 * Manages credentials for agents. It creates a client id and a random 40-character secret for each
 * agent and stores only a PBKDF2 hash of the secret with its salt; the plain secret is returned
 * once to the caller. AuthoriseAgent re-hashes a presented secret with the stored salt and
 * compares it. Per-client encryption keys are stored on the agent and cached under
 * "AgentOAuth2ClientEncKey-{clientId}", and SetAgentEncryptionKey and GetAgentEncryptionKey both
 * use that key. Service providers can be linked to an agent only after type and permission checks,
 * and failures come back as result objects rather than exceptions.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Specifications;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace ApplicationCore.Services
{
    public class AgentService : IAgentService
    {
        /// <summary>
        /// Pool of 21 symbols used by the fourth branch of GenerateOAuth2ClientSecret.
        /// </summary>
        private static readonly char[] specialChracters = new char[] { '!', '#', '$', '%', '&', '\'', '(', ')', '*', '+', ',', '-', '.', '/', ':', ';',
                              '?', '@', '[', ']', '_' };

        private readonly IAsyncRepository<Agent> _asyncAgentRepository;
        private readonly IMemoryCache _memoryCache;
        private readonly IAsyncRepository<ServiceProvider> _asyncServiceProviderRepository;
        private readonly IAsyncRepository<ServiceProviderAgent> _asyncServiceProviderAgentRepository;

        public AgentService(IAsyncRepository<Agent> asyncAgentRepository, IMemoryCache memoryCache, IAsyncRepository<ServiceProvider> asyncServiceProviderRepository, IAsyncRepository<ServiceProviderAgent> asyncServiceProviderAgentRepository)
        {
            _asyncAgentRepository = asyncAgentRepository;
            _memoryCache = memoryCache;
            _asyncServiceProviderRepository = asyncServiceProviderRepository;
            _asyncServiceProviderAgentRepository = asyncServiceProviderAgentRepository;
        }

        /// <summary>
        /// The client id is a new GUID string. The salt is 16 random bytes, and the hash is 32
        /// bytes of PBKDF2 with SHA-512 and 10000 iterations. The plain secret appears only in the
        /// returned result; the agent stores just the salt and hash.
        /// </summary>
        public async Task<CreateAgentResult> CreateAgent(int orgId, string name, AgentType agentType)
        {
            var clientId = Guid.NewGuid().ToString();
            var secret = GenerateOAuth2ClientSecret();

            byte[] secretSalt = RandomNumberGenerator.GetBytes(16);
            // The iteration count, hash algorithm and output length must stay identical to those
            // in AuthoriseAgent, or no secret created here will verify.
            byte[] secretHashed = new Rfc2898DeriveBytes(secret, secretSalt, 10000, HashAlgorithmName.SHA512).GetBytes(32);

            Agent agent;

            // An agent type other than the two handled ones throws before anything is saved, so no
            // record is left half-created.
            switch (agentType)
            {
                case AgentType.SafeIdProvisioningService:
                    agent = new SafeIdProvisioningServiceAgent(orgId, clientId, name, secretSalt, secretHashed);
                    break;
                case AgentType.NpsExtension:
                    agent = new NpsExtensionAgent(orgId, clientId, name, secretSalt, secretHashed);
                    break;
                default:
                    throw new NotImplementedException();
            }

            await _asyncAgentRepository.AddAsync(agent);

            return new CreateAgentResult()
            {
                ClientSecret = secret,
                OAuth2ClientId = clientId
            };
        }

        /// <summary>
        /// Persists the key first and caches it only after the update returns. An unknown client id
        /// throws ArgumentException, and nothing is cached for it.
        /// </summary>
        public async Task SetAgentEncryptionKey(string clientId, byte[] encryptionKey)
        {
            var agent = await _asyncAgentRepository.FirstOrDefaultAsync(new AgentByOAuth2ClientIdSpecification(clientId));

            if (agent == null)
            {
                throw new ArgumentException(
                    "Client not found!");
            }

            agent.EncryptionKey = encryptionKey;
            await _asyncAgentRepository.UpdateAsync(agent);

            _memoryCache.Set<byte[]>("AgentOAuth2ClientEncKey-" + clientId, encryptionKey);
        }

        /// <summary>
        /// Serves from the cache when possible. On a miss, the agent must exist and already have a
        /// key, otherwise ArgumentException is thrown and nothing is cached. A successful load is
        /// cached for later calls.
        /// </summary>
        public async Task<byte[]> GetAgentEncryptionKey(string clientId) 
        {
            byte[] encryptionKey;
            if (!_memoryCache.TryGetValue<byte[]>("AgentOAuth2ClientEncKey-" + clientId, out encryptionKey))
            {
                var agent = await _asyncAgentRepository.FirstOrDefaultAsync(new AgentByOAuth2ClientIdSpecification(clientId));

                if (agent == null)
                {
                    throw new ArgumentException(
                        "Client not found!");
                }

                if (agent.EncryptionKey == null)
                {
                    throw new ArgumentException(
                        "Client configuration incomplete!");
                }

                encryptionKey = agent.EncryptionKey;

                _memoryCache.Set<byte[]>("AgentOAuth2ClientEncKey-" + clientId, encryptionKey);
            }

            return encryptionKey;
        }

        /// <summary>
        /// An unknown client id and a wrong secret both give IsAuthorized false with no claims. A
        /// correct secret yields a single "orgId" claim for either supported agent type.
        /// </summary>
        public async Task<AgentAuthorisationResult> AuthoriseAgent(string oauth2ClientId, string secret)
        {
            var agent = await _asyncAgentRepository.FirstOrDefaultAsync(new AgentByOAuth2ClientIdSpecification(oauth2ClientId));

            if (agent == null)
            {
                return new AgentAuthorisationResult()
                {
                    IsAuthorized = false
                };
            }

            byte[] secretHashed = new Rfc2898DeriveBytes(secret, agent.SecretSalt, 10000, HashAlgorithmName.SHA512).GetBytes(32);

            if (secretHashed.SequenceEqual(agent.SecretHash))
            {
                switch (agent.AgentType)
                {
                    case AgentType.SafeIdProvisioningService:
                        return new AgentAuthorisationResult()
                        {
                            IsAuthorized = true,
                            Claims = new Dictionary<string, string>()
                            {
                                { "orgId", agent.OrgId.ToString() }
                            }
                        };
                    case AgentType.NpsExtension:
                        return new AgentAuthorisationResult()
                        {
                            IsAuthorized = true,
                            Claims = new Dictionary<string, string>()
                            {
                                { "orgId", agent.OrgId.ToString() },
                            }
                        };
                    // Reached only when the secret matched for an agent whose type has no case
                    // here; this throws rather than returning a result.
                    default:
                        throw new NotImplementedException();
                }
            }

            return new AgentAuthorisationResult()
            {
                IsAuthorized = false
            };
        }

        /// <summary>
        /// Checks run in this order: the agent exists; it is not a provisioning-service agent; the
        /// service provider exists; an NPS extension agent only takes an NPS client provider; the
        /// caller has permission. Each failed check throws ArgumentException, which is turned into
        /// Success false carrying its message. Any other exception gives a fixed message instead.
        /// The link row is added only after every check passes.
        /// </summary>
        public async Task<AssignAgentServiceProviderResult> AssignServiceProviderResult(AssignAgentServiceProviderRequest request)
        {
            try
            {
                var agent = await _asyncAgentRepository.GetByIdAsync(request.AgentId);

                if (agent == null)
                {
                    throw new ArgumentException(
                        "Assignment Failed! Agent does not exist!");
                }

                if (agent.AgentType == AgentType.SafeIdProvisioningService)
                {
                    throw new ArgumentException(
                        "Service providers cannot be assigned to a SafeID Provisioning Service Agent");
                }

                var serviceProvider = await _asyncServiceProviderRepository.GetByIdAsync(request.ServiceProviderId);

                if (serviceProvider == null)
                {
                    throw new ArgumentException(
                        "Assignment Failed! Service provider does not exist");
                }

                if (agent.AgentType == AgentType.NpsExtension && serviceProvider.ServiceProviderType != ServiceProviderType.NpsExtensionClient)
                {
                    throw new ArgumentException(
                        "Only NPS Client Service Providers can be assigned to an NPS Extension agent");
                }

                var canAssignActiveGatewayToServiceProvider = await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, serviceProvider, "AAG");
                // The && short-circuits, so the "ASP" permission on the agent is only checked when
                // the "AAG" permission on the service provider passed.
                var canAssignServiceProviderToAgent = canAssignActiveGatewayToServiceProvider && await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, agent, "ASP");

                if (!canAssignActiveGatewayToServiceProvider || !canAssignServiceProviderToAgent)
                {
                    throw new ArgumentException(
                        "Assignment Failed! You do not have the required permission(s) to assign this service provider to this agent");
                }

                await _asyncServiceProviderAgentRepository.AddAsync(new ServiceProviderAgent()
                {
                    AgentId = request.AgentId,
                    ServiceProviderId = serviceProvider.ServiceProviderId
                });

                return new AssignAgentServiceProviderResult()
                {
                    Success = true
                };
            }
            catch (ArgumentException ex)
            {
                return new AssignAgentServiceProviderResult()
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
            catch (Exception)
            {
                return new AssignAgentServiceProviderResult()
                {
                    Success = false,
                    ErrorMessage = "An unexpected error occured whilst trying to assign the application to the agent"
                };
            }
        }

        /// <summary>
        /// For each of the 40 positions, a category from 1 to 4 is chosen with equal chance, since
        /// the upper bound of GetInt32 is exclusive. Then a character is drawn from that category.
        /// The exclusive upper bounds give code ranges of 97–123, 65–91 and 48–58, or one of the 21
        /// symbols.
        /// </summary>
        private static string GenerateOAuth2ClientSecret()
        {
            char[] characters = new char[40];

            for (int i = 0; i < characters.Length; i++)
            {
                var num = RandomNumberGenerator.GetInt32(1, 5);

                switch (num)
                {
                    case 1:
                        characters[i] = ((char)RandomNumberGenerator.GetInt32(97, 124));
                        break;
                    case 2:
                        characters[i] = ((char)RandomNumberGenerator.GetInt32(65, 92));
                        break;
                    case 3:
                        characters[i] = ((char)RandomNumberGenerator.GetInt32(48, 59));
                        break;
                    case 4:
                        characters[i] = specialChracters[RandomNumberGenerator.GetInt32(0, specialChracters.Length)];
                        break;
                    // Unreachable, because num is always 1 to 4, so every position in the array is
                    // filled.
                    default:
                        break;
                }
            }

            return new string(characters);
        }
    }
}
