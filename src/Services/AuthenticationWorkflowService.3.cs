using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.Interfaces;
using ApplicationCore.Specifications;
using System.Drawing.Imaging;
using System.Text.Json;

namespace ApplicationCore.Services
{
    public partial class AuthenticationWorkflowService : IAuthenticationWorkflowService
    {
        
        /// <summary>
        /// Builds a new login session snapshot. Workflow steps are projected into
        /// SessionWorkflowStep copies holding only AuthMethods and StepOrder, so later reads of the
        /// session do not depend on the workflow entities.
        /// </summary>
        private SessionData CreateSessionData(

            string conditionalAccessPolicyName, string workflowName,
            ServiceType serviceType, int applicationId, string applicationName,
            string username, AuthenticationUser authenticationUser, List<AuthenticationWorkflowStep> authenticationWorkflowSteps,
            byte? currentStep, string stsUrl, ServiceProviderType serviceProviderType, string serviceProviderGuid,
            dynamic? agentSessionData)
        {
            // ChallengeDataByAuthCode starts empty so later steps can add challenge data per auth
            // code without a null check.
            SessionData sessionData = new SessionData
            {
                Username = username,
                AuthenticationUser = authenticationUser,
                CurrentStep = currentStep.HasValue ? currentStep.Value : (byte)1,
                SessionId = Convert.ToBase64String(Guid.NewGuid().ToByteArray()),
                ServiceType = serviceType,
                ApplicationId = applicationId,
                ApplicationName = applicationName,
                ConditionalAccessPolicyName = conditionalAccessPolicyName,
                WorkflowName = workflowName,
                SessionWorkflowSteps = authenticationWorkflowSteps.Select(x => new SessionWorkflowStep { AuthMethods = x.AuthMethods, StepOrder = x.StepOrder }).ToList(),
                StsUrl = stsUrl,
                ServiceProviderType = serviceProviderType,
                ServiceProviderGuid = serviceProviderGuid,
                AgentSessionData = agentSessionData,
                ChallengeDataByAuthCode = new Dictionary<string, dynamic>()
            };

            return sessionData;
        }

        
        // Grid characters are alphabetical in nature. This is to make sure user cool communicate grid characters over phones using alphabet letters
        // Grid card shoud not contain characters like I and O - These are commonly mistaken for characters for numbers 1 or 0
        private static readonly char[] gridXChars = new char[] { 'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'J', 'K', 'M', 'N', 'P', 'R', 'S', 'T', 'U', 'V', 'W', 'X', 'Y', 'Z' };
        

        
        /// <summary>
        /// Lists, for the session's current workflow step, each configured auth method with the
        /// authenticators the user may pick. Only RFID, device fingerprint and grid card add an
        /// entry; any other keyword in the step is skipped, so the result can have fewer entries
        /// than the step has methods.
        /// </summary>
        public async Task<List<AuthenticationMethodOption>> GetAvailableStepAuthMethodsAsync(SessionData sessionData)
        {
            List<AuthenticationMethodOption> options = new List<AuthenticationMethodOption>();

            // Single() throws unless exactly one step has StepOrder equal to CurrentStep, so
            // duplicate or missing step orders in a session fail here rather than picking a step
            // arbitrarily.
            string[] authMethods =
                sessionData
                    .SessionWorkflowSteps
                    .Where(x => x.StepOrder == sessionData.CurrentStep)
                    .Single()
                    .AuthMethods;

            foreach (string authMethod in authMethods)
            {

                switch (authMethod)
                {
                    case AuthenticationMethodKeywords.Rfid:

                        List<AuthenticatorOption>? options20 = null;

                        IReadOnlyList<RfidTokenPolicy> userRfidTokenPolicies =
                           await unitOfWork
                               .RfidTokenPolicyRepository
                               .ListAsync(
                                   new AuthByRfidTokenWorkflowStepSpecification(
                                       username: sessionData.Username,
                                       orgName: sessionData.AuthenticationUser.OrgName, 
                                       orgUnitName: sessionData.AuthenticationUser.OrgUnitName, 
                                       attributesHash: sessionData.AuthenticationUser.AttributesHash,
                                       orgId: sessionData.AuthenticationUser.OrgId,
                                       identitySourceId: sessionData.AuthenticationUser.IdentitySourceId
                                   )
                               );

                        // Policies bound to the user's own identity source win. If any match,
                        // org-wide policies are ignored entirely, even if they would add more
                        // tokens.
                        if( userRfidTokenPolicies != null && userRfidTokenPolicies.Any( x => x.IdentitySourceId.HasValue && x.IdentitySourceId.Value == sessionData.AuthenticationUser.IdentitySourceId))
                        {
                            options20 =
                               userRfidTokenPolicies.Where( x => x.IdentitySourceId.HasValue && x.IdentitySourceId.Value == sessionData.AuthenticationUser.IdentitySourceId)
                                   .Select(tp => new AuthenticatorOption
                                   {
                                       AuthenticatorId = tp.RfidTokenId.ToString(),
                                       AuthenticatorName = tp.SerialNumber
                                   })
                                   .ToList();
                        }

                        // Falls back to org-wide policies (same OrgId, no identity source) only
                        // when no identity-source policy produced an option. A policy for another
                        // identity source never qualifies under either rule.
                        if(options20 == null || !options20.Any() )
                        {
                           
                            if(userRfidTokenPolicies != null && userRfidTokenPolicies.Any( x => x.OrgId == sessionData.AuthenticationUser.OrgId && !x.IdentitySourceId.HasValue) )
                            {
                                options20 =
                               userRfidTokenPolicies.Where(x => x.OrgId == sessionData.AuthenticationUser.OrgId && !x.IdentitySourceId.HasValue)
                               .Select(tp => new AuthenticatorOption
                               {
                                   AuthenticatorId = tp.RfidTokenId.ToString(),
                                   AuthenticatorName = tp.SerialNumber
                               })
                               .ToList();
                            }
                        }
                      
                        // The RFID entry is added even when no policy matched, with
                        // AuthenticatorOptions left null rather than an empty list, so callers
                        // must handle null.
                        options.Add(new AuthenticationMethodOption
                        {
                            AuthMethod = AuthenticationMethodKeywords.Rfid,
                            AuthenticatorOptions = options20,
                        });
                        break;

                    case AuthenticationMethodKeywords.DeviceFingerprint:

                        

                        List<AuthenticatorOption>? options30 = null;

                        IReadOnlyList<DeviceFingerprintTokenPolicy> deviceFpTokenPolicyList =
                            await unitOfWork
                                .DeviceFingerprintTokenPolicyRepository
                                .ListAsync(
                                    new AuthByDeviceFingerprintTokenWorkflowStepSpecification(
                                        username: sessionData.Username, 
                                        orgName: sessionData.AuthenticationUser.OrgName, 
                                        orgUnitName: sessionData.AuthenticationUser.OrgUnitName, 
                                        attributesHash: sessionData.AuthenticationUser.AttributesHash ,
                                        orgId: sessionData.AuthenticationUser.OrgId,
                                        identitySourceId: sessionData.AuthenticationUser.IdentitySourceId
                                    )
                                );

                        // Same precedence as RFID: identity-source policies first, org-wide ones
                        // only as a fallback.
                        if(deviceFpTokenPolicyList != null && deviceFpTokenPolicyList.Any(x => x.IdentitySourceId.HasValue && x.IdentitySourceId.Value == sessionData.AuthenticationUser.IdentitySourceId))
                        {
                            // Device fingerprint tokens carry no serial number here, so every
                            // option gets the same display name and can only be told apart by
                            // AuthenticatorId.
                            options30 =
                            deviceFpTokenPolicyList.Where(x => x.IdentitySourceId.HasValue && x.IdentitySourceId.Value == sessionData.AuthenticationUser.IdentitySourceId )
                            .Select(tp => new AuthenticatorOption
                            {
                                AuthenticatorId = tp.TokenId.ToString(),
                                AuthenticatorName = "Auth Device"
                            })
                            .ToList();
                        }

                        if(options30 == null || !options30.Any() )
                        {
                            
                            if(deviceFpTokenPolicyList != null && deviceFpTokenPolicyList.Any( x => x.OrgId == sessionData.AuthenticationUser.OrgId
                            && !x.IdentitySourceId.HasValue ))
                            {
                                options30 =
                                deviceFpTokenPolicyList.Where( x => x.OrgId == sessionData.AuthenticationUser.OrgId && !x.IdentitySourceId.HasValue )
                                .Select(tp => new AuthenticatorOption
                                {
                                    AuthenticatorId = tp.TokenId.ToString(),
                                    AuthenticatorName = "Auth Device"
                                })
                                .ToList();
                            }
                            
                        }
                        

                        // Added even with no matching policy, in which case AuthenticatorOptions
                        // is null.
                        options.Add(new AuthenticationMethodOption
                        {
                            AuthMethod = AuthenticationMethodKeywords.DeviceFingerprint,
                            AuthenticatorOptions = options30,
                        });

                        break;

                    case AuthenticationMethodKeywords.GridCard:

                        List<AuthenticatorOption>? options40 = null;

                        IReadOnlyList<GridCardTokenPolicy> gridCardTokenPolicies =
                            await unitOfWork
                                .GridCardTokenPolicyRepository
                                .ListAsync(
                                    new AuthByGridCardTokenWorkflowStepSpecification(
                                        username: sessionData.Username,
                                        orgName: sessionData.AuthenticationUser.OrgName,
                                        orgUnitName: sessionData.AuthenticationUser.OrgUnitName ,
                                        attributesHash: sessionData.AuthenticationUser.AttributesHash, 
                                        orgId : sessionData.AuthenticationUser.OrgId,
                                        identitySourceId: sessionData.AuthenticationUser.IdentitySourceId
                                    )
                                );

                        // Same precedence as RFID: identity-source policies first, org-wide ones
                        // only as a fallback.
                        if(gridCardTokenPolicies != null && gridCardTokenPolicies.Any( x => x.IdentitySourceId.HasValue && x.IdentitySourceId.Value == sessionData.AuthenticationUser.IdentitySourceId))
                        {
                            options40 =
                            gridCardTokenPolicies.Where(x => x.IdentitySourceId.HasValue && x.IdentitySourceId.Value == sessionData.AuthenticationUser.IdentitySourceId)
                            .Select(tp => new AuthenticatorOption
                            {
                                AuthenticatorId = tp.GridCardTokenId.ToString(),
                                AuthenticatorName = tp.SerialNumber
                            })
                            .ToList();
                        }

                        
                        if(options40 == null || !options40.Any())
                        {
                            
                            if(gridCardTokenPolicies != null && gridCardTokenPolicies.Any( x => x.OrgId == sessionData.AuthenticationUser.OrgId && !x.IdentitySourceId.HasValue))
                            {
                                options40 =
                                gridCardTokenPolicies.Where( x => x.OrgId == sessionData.AuthenticationUser.OrgId && !x.IdentitySourceId.HasValue)
                                .Select(tp => new AuthenticatorOption
                                {
                                    AuthenticatorId = tp.GridCardTokenId.ToString(),
                                    AuthenticatorName = tp.SerialNumber
                                })
                                .ToList();
                            }
                            
                        }

                        // Added even with no matching policy, in which case AuthenticatorOptions
                        // is null.
                        options.Add(new AuthenticationMethodOption
                        {
                            AuthMethod = AuthenticationMethodKeywords.GridCard,
                            AuthenticatorOptions = options40,
                        });

                        break;
                }
            }

            // All work above is already awaited; Task.FromResult only wraps the finished list.
            return await Task.FromResult(options);
        }
    }
}
