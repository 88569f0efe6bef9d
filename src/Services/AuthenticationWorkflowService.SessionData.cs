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
        /// Copies each argument straight onto the session. A null currentStep becomes step 1. Each
        /// workflow step is reduced to a new SessionWorkflowStep carrying only its AuthMethods and
        /// StepOrder, in the input order; a null step list would throw.
        /// </summary>
        private SessionData CreateSessionData(

            string conditionalAccessPolicyName, string workflowName,
            ServiceType serviceType, int applicationId, string applicationName,
            string username, AuthenticationUser authenticationUser, List<AuthenticationWorkflowStep> authenticationWorkflowSteps,
            byte? currentStep, string stsUrl, ServiceProviderType serviceProviderType, string serviceProviderGuid,
            dynamic? agentSessionData)
        {
            // SessionId is the Base64 form of a new GUID's 16 bytes, so it is always 24 characters
            // ending in "==". ChallengeDataByAuthCode starts empty on every new session.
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

            // The session is only built here, not saved; storing it is left to the caller.
            return sessionData;
        }

        
        // Grid characters are alphabetical in nature. This is to make sure user cool communicate grid characters over phones using alphabet letters
        // Grid card shoud not contain characters like I and O - These are commonly mistaken for characters for numbers 1 or 0
        private static readonly char[] gridXChars = new char[] { 'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'J', 'K', 'M', 'N', 'P', 'R', 'S', 'T', 'U', 'V', 'W', 'X', 'Y', 'Z' };
        

        
    }
}
