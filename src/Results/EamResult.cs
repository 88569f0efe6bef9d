/*
 * Tells the caller what to do next in an external authentication flow. Each constructor fixes
 * NextAction and fills only the properties that action needs, leaving the rest at their defaults.
 * The first sends values to Entra by auto-submitting a form to a redirect URL. The second directs
 * the user to a workflow step with the offered authentication methods and step counters. The third
 * shows an error. Every property except CurrentAuthenticatorId is get-only, so a result cannot be
 * switched to another action after construction.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Results
{
    public class EamResult
    {
        /// <summary>
        /// On this path ApplicationId stays null, as do all workflow and error fields.
        /// </summary>
        public EamResult(string entraRedirectUrl, Dictionary<string, string> entraEamFormValues)
        {
            this.NextAction = EamNextAction.AutoSubmitValuesToMicrosoft;
            this.EntraRedirectUrl = entraRedirectUrl;
            this.EntraEamFormValues = entraEamFormValues;
        }

        /// <summary>
        /// The step counters and session ID are stored as given, and no error fields are set.
        /// </summary>
        public EamResult(int applicationId, SessionWorkflowStep sessionWorkflowStep, List<AuthenticationMethodOption> authenticationMethodOptions, string sessionId, int currentStep, int totalNumberOfSteps, string currentAuthenticatorId)
        {
            this.ApplicationId = applicationId;
            this.NextAction = EamNextAction.DirectUserToWorkflow;
            this.SessionWorkflowStep = sessionWorkflowStep;
            this.AuthenticationMethodOptions = authenticationMethodOptions;
            this.SessionId = sessionId;
            this.CurrentStep = currentStep;
            this.TotalNumberOfSteps = totalNumberOfSteps;
            this.CurrentAuthenticatorId = currentAuthenticatorId;
        }

        /// <summary>
        /// Display an error to the end user
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="errorCode"></param>
        /// <param name="errorMessage"></param>
        public EamResult(int? applicationId, int errorCode, string errorMessage)
        {
            // applicationId is nullable here, unlike in the workflow constructor, so an error can
            // be reported without one.
            this.ApplicationId = applicationId;
            this.NextAction = EamNextAction.DisplayError;
            this.ErrorCode = errorCode;
            this.ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Branch on this value to learn which of the other properties were filled.
        /// </summary>
        public EamNextAction NextAction { get; }
        public int? ApplicationId { get; }
        public string EntraRedirectUrl { get; }
        public Dictionary<string, string> EntraEamFormValues { get; }
        public string SessionId { get; }
        public SessionWorkflowStep SessionWorkflowStep { get; }
        public List<AuthenticationMethodOption> AuthenticationMethodOptions { get; }
        public int CurrentStep { get; }
        public int TotalNumberOfSteps { get; }
        /// <summary>
        /// The Authenticator ID that was last executed e.g. Microsoft Authenticator
        /// </summary>
        public string? CurrentAuthenticatorId { get; set; }
        /// <summary>
        /// This will be a non-null value only if there is an error 
        /// </summary>
        public int? ErrorCode { get; }
        /// <summary>
        /// Only the error constructor sets this. The other constructors leave it null.
        /// </summary>
        public string ErrorMessage { get; }
    }
}
