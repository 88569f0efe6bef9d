/*
 * Takes one user response for a login session held in the memory cache, advances that session and
 * tells the calling agent to prompt again, deny access or grant access. With no sub-step pending,
 * the response either switches the current step to an alternate method or is checked against the
 * step's first authentication method. With a sub-step pending, it feeds a server PIN check, a PIN
 * change or a token activation instead. A passed check either opens such a sub-step or clears
 * per-step state and moves CurrentStep forward, and moving past the last step grants access.
 * Retries are counted in WorkflowStepAttemptCount, and changed session state is written back to
 * the cache with a 20-minute absolute expiry so the next call resumes where this one stopped.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.Helpers;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Specifications;
using Microsoft.Extensions.Caching.Memory;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace ApplicationCore.Services;

public partial class AuthenticationWorkflowService: IAuthenticationWorkflowService
{
    /// <summary>
    /// Each call handles exactly one response and leaves the session in the cache ready for the
    /// next one. SessionData is a mutable object taken from the cache and changed in place, so
    /// every exit that changes state but should survive has to call _memoryCache.Set before
    /// returning. Callers must pass the SessionId they got from the previous prompt instruction.
    /// </summary>
    public async Task<AgentInstruction> ProcessWorkflowStepResponse(ProcessWorkflowStepResponseRequest processWorkflowStepResponseRequest)
    {
        SessionData sessionData;
        // A missing entry means the session was never created or its 20-minute absolute expiry has
        // passed. The deny is built with a null service provider type because the session that
        // holds that value is gone.
        if (!_memoryCache.TryGetValue(processWorkflowStepResponseRequest.SessionId,out sessionData))
        {
            return new AgentDenyAccessInstruction(null, "Your login session has timed out");
        }

        // Assigned on every path that reads it later. Each authentication branch either sets it or
        // returns before it is used.
        bool stepSuccess;

        // A null WorkflowSubStepType means the user is answering the workflow step itself. A value
        // means a PIN, PIN change or activation stage was opened after the step passed, and the
        // else branch handles it.
        if (sessionData.WorkflowSubStepType.HasValue == false)
        {
            // AuthMethods is a comma-separated list and CurrentStep is 1-based. For CurrentStep 2
            // with AuthMethods "OTP,PUSH,SPASS", this reads index 1 of the step list and yields
            // ["OTP","PUSH","SPASS"]. Index 0 is the method that gets verified.
            string[] validAuthenticationMethodsForCurrentStep = sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1].AuthMethods.Split(",");
            
            // The alternate-method check only runs when the request flags it and the step offers
            // more than one method. Otherwise the response goes straight to the method switch
            // below.
            if (processWorkflowStepResponseRequest.ResponseMayContainStepAuthChange && validAuthenticationMethodsForCurrentStep.Length > 1)
            {
                bool responseMatchedPushAuthCodeString = false;
                SessionWorkflowStep? responseMatchedNewAuthStep = null;

                // j starts at 1 because index 0 is the method already in effect. The user picks an
                // alternative by answering with its position number. With ["OTP","PUSH","SPASS"],
                // an answer of "1" selects PUSH and "2" selects SPASS.
                for (int j = 1; j < validAuthenticationMethodsForCurrentStep.Length; j++)
                {
                    if (processWorkflowStepResponseRequest.ResponseType == WorkflowStepResponseType.Plaintext)
                    {
                        // For plaintext responses, the whole response text must equal the index as
                        // a decimal string, so "1" matches j = 1 but " 1" or "01" do not.
                        if (j.ToString() == (string)processWorkflowStepResponseRequest.Response)
                        {
                            // Choosing PUSH does not return a prompt. The session is replaced by
                            // the one returned after the change and the method list is re-split
                            // from it. After the loop breaks, the method switch below runs against
                            // that refreshed list, so the push is sent within this same request.
                            if (validAuthenticationMethodsForCurrentStep[j] == "PUSH")
                            {
                                sessionData = ChangeSessionWorkflowStepAuthMethodAndGetSessionData(processWorkflowStepResponseRequest.SessionId, validAuthenticationMethodsForCurrentStep[j]);
                                validAuthenticationMethodsForCurrentStep = sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1].AuthMethods.Split(",");
                                responseMatchedPushAuthCodeString = true;
                            }
                            else
                            {
                                // Choosing any other method stores the returned step. That ends
                                // the loop, and the user gets a fresh prompt for the new method at
                                // the return below.
                                responseMatchedNewAuthStep = ChangeSessionWorkflowStepAuthMethod(processWorkflowStepResponseRequest.SessionId, validAuthenticationMethodsForCurrentStep[j]);
                            }
                        }
                    }
                    else if(processWorkflowStepResponseRequest.ResponseType==WorkflowStepResponseType.Mschapv2)
                    {
                        // For MSCHAPv2, the index cannot be read directly because the client sends
                        // only a challenge and response. Each candidate index is instead tried as
                        // if it were the password.
                        var mschapv2WorkflowStepResponse = (Mschapv2WorkflowStepResponse)processWorkflowStepResponseRequest.Response;
                        // The digit j is verified with the session username against the supplied
                        // challenge and response, so the first index whose text produces a
                        // matching response is taken as the user's choice.
                        if (Mschapv2Verifier.VerifyChallengeResponse(sessionData.Username, j.ToString(), mschapv2WorkflowStepResponse.Challenge!, mschapv2WorkflowStepResponse.Response))
                        {
                            if (validAuthenticationMethodsForCurrentStep[j] == "PUSH")
                            {
                                sessionData = ChangeSessionWorkflowStepAuthMethodAndGetSessionData(processWorkflowStepResponseRequest.SessionId, validAuthenticationMethodsForCurrentStep[j]);
                                validAuthenticationMethodsForCurrentStep = sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1].AuthMethods.Split(",");
                                responseMatchedPushAuthCodeString = true;
                            }
                            else
                            {
                                responseMatchedNewAuthStep = ChangeSessionWorkflowStepAuthMethod(processWorkflowStepResponseRequest.SessionId, validAuthenticationMethodsForCurrentStep[j]);
                            }
                        }
                    }

                    // Stops at the first matching index, so later indexes are never compared once
                    // a choice is found.
                    if (responseMatchedNewAuthStep!=null || responseMatchedPushAuthCodeString) break;
                }

                if (responseMatchedNewAuthStep != null)
                {
                    // Returns the prompt for the newly selected method. No attempt is counted and
                    // no credential is checked in this request. The step number and total are
                    // unchanged because only the method of the current step was swapped.
                    return new AgentDisplayPromptInstruction(sessionData.ServiceProviderType, sessionData.SessionId, responseMatchedNewAuthStep, await GetAuthenticationMethodOptions(sessionData), sessionData.CurrentStep, sessionData.SessionWorkflowSteps.Count, null, null,null, sessionData.CurrentAuthenticatorId);
                }
            }

            // Defaults to failure, so any branch below that neither sets it nor returns is treated
            // as an incorrect response.
            stepSuccess = false;

            // Only the first listed method is verified. Alternates take effect only after one is
            // selected and the session's list changes.
            switch (validAuthenticationMethodsForCurrentStep[0]) //Here we are only considering the first authentication method for the current step
            {
                case "SPASS":
                    // The blank check applies only to Eam clients and re-prompts with a message
                    // without counting an attempt. A non-string response also counts as blank here
                    // because the as cast yields null.
                    if (string.IsNullOrWhiteSpace(processWorkflowStepResponseRequest.Response as string) && sessionData.ServiceProviderType==ServiceProviderType.Eam)
                    {
                        return new AgentDisplayPromptInstruction(sessionData.ServiceProviderType, sessionData.SessionId, sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1], await GetAuthenticationMethodOptions(sessionData), sessionData.CurrentStep, sessionData.SessionWorkflowSteps.Count, null, null, null, sessionData.CurrentAuthenticatorId, "Password cannot be blank!");
                    }
                    // Argument and auth errors from the static password check end the session at
                    // once with their message included. They skip the retry counter and the
                    // activity log entry written for ordinary failures.
                    try
                    {
                        stepSuccess = await ProcessStaticPass(sessionData.Username, sessionData.AuthenticationUser, processWorkflowStepResponseRequest.ResponseType, processWorkflowStepResponseRequest.Response);
                    }
                    catch (ArgumentException e)
                    {
                        return new AgentDenyAccessInstruction(null, $"Access Denied. {e.Message}");
                    }
                    catch (AuthException e)
                    {
                        return new AgentDenyAccessInstruction(null, $"Access Denied. {e.Message}");
                    }

                    break;
                case "OTP":
                    if (string.IsNullOrWhiteSpace(processWorkflowStepResponseRequest.Response as string) && sessionData.ServiceProviderType==ServiceProviderType.Eam)
                    {
                        return new AgentDisplayPromptInstruction(sessionData.ServiceProviderType, sessionData.SessionId, sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1], await GetAuthenticationMethodOptions(sessionData), sessionData.CurrentStep, sessionData.SessionWorkflowSteps.Count, null, null,null, sessionData.CurrentAuthenticatorId, "OTP cannot be blank!");
                    }

                    // No exception handling surrounds the OTP check, so anything it throws leaves
                    // this method uncaught.
                    stepSuccess = await ProcessOtp(sessionData.Username, sessionData.AuthenticationUser, processWorkflowStepResponseRequest.ResponseType, processWorkflowStepResponseRequest.Response);
                    break;
                case "PUSH":
                    // Stays null unless the request carries a parseable integer. The push is then
                    // sent without naming a specific authenticator.
                    int? authenticatorId = null;
                    // For Eam clients, a push requires an explicit authenticator choice. The user
                    // is prompted again with the same step and no attempt is counted.
                    if (string.IsNullOrWhiteSpace(processWorkflowStepResponseRequest.AuthenticatorId) && sessionData.ServiceProviderType==ServiceProviderType.Eam)
                    {
                        return new AgentDisplayPromptInstruction(sessionData.ServiceProviderType, sessionData.SessionId, sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1], await GetAuthenticationMethodOptions(sessionData), sessionData.CurrentStep, sessionData.SessionWorkflowSteps.Count, null, null,null, sessionData.CurrentAuthenticatorId, "A token must be selected for Push Authentication!");
                    }

                    if (!string.IsNullOrWhiteSpace(processWorkflowStepResponseRequest.AuthenticatorId) && int.TryParse(processWorkflowStepResponseRequest.AuthenticatorId, out int id))
                    {
                        authenticatorId = id;
                    }

                    // Waits for the push outcome before continuing, so this request stays open for
                    // as long as the push service takes to return.
                    var response = await _pushAuthenticationService.SendPushAndGetResponse(sessionData.StsUrl, sessionData.AuthenticationUser.OrgId, sessionData.AuthenticationUser.IdentitySourceId, sessionData.AuthenticationUser.Upn, sessionData.AuthenticationUser.Uuid, authenticatorId);
                    

                    // Accept passes the step and Reject denies outright. Timeout and missing
                    // device re-prompt with codes 408 and 404 and count no attempt. Any other
                    // response value leaves stepSuccess false and is handled as an incorrect
                    // answer.
                    switch (response)
                    {
                        case PushAuthenticationResponse.Accept:
                            stepSuccess = true;
                            break;
                        case PushAuthenticationResponse.Reject:
                            return new AgentDenyAccessInstruction(sessionData.ServiceProviderType, "Access Denied");
                        case PushAuthenticationResponse.Timeout:
                        case PushAuthenticationResponse.PushCapableDeviceNotFound:
                            return new AgentDisplayPromptInstruction(sessionData.ServiceProviderType, sessionData.SessionId, sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1], await GetAuthenticationMethodOptions(sessionData), sessionData.CurrentStep, sessionData.SessionWorkflowSteps.Count, null, null,null, sessionData.CurrentAuthenticatorId, response == PushAuthenticationResponse.PushCapableDeviceNotFound ? "A push capable device was not found" : "The push authentication request timed out", response == PushAuthenticationResponse.PushCapableDeviceNotFound ? 404 : 408);
                    }

                    break;
                case "DFP":
                    // The tuple's first item is the pass result and the second is the matched
                    // token assignment id. The id is kept on the session because the PIN and
                    // activation stages below load that assignment by id.
                    var dfpResult = await ReceiveAndVerifyDeviceFingerprintResponse(sessionData.AuthenticationUser, processWorkflowStepResponseRequest.ResponseType, processWorkflowStepResponseRequest.Response);
                    stepSuccess = dfpResult.Item1;
                    sessionData.CurrentStepAssignmentId = dfpResult.Item2;
                    break;
                case "RFID":
                    var rfidResult = await ReceiveAndVerifyRfidResponse(sessionData.AuthenticationUser, processWorkflowStepResponseRequest.ResponseType, processWorkflowStepResponseRequest.Response);
                    stepSuccess = rfidResult.Item1;
                    sessionData.CurrentStepAssignmentId = rfidResult.Item2;
                    break;
                case "GCCR":
                    // The grid challenge must already be stored under the "GCCR" key as a list of
                    // byte pairs, otherwise the dictionary lookup throws. A non-blank
                    // AuthenticatorId must be an integer because int.Parse throws on anything
                    // else.
                    var gccrResult = await ProcessGridCardResponse(sessionData.AuthenticationUser, ((List<Tuple<byte, byte>>)sessionData.ChallengeDataByAuthCode["GCCR"]), processWorkflowStepResponseRequest.ResponseType, processWorkflowStepResponseRequest.Response, string.IsNullOrWhiteSpace(processWorkflowStepResponseRequest.AuthenticatorId) ? null : int.Parse(processWorkflowStepResponseRequest.AuthenticatorId));
                    stepSuccess = gccrResult.Item1;
                    sessionData.CurrentStepAssignmentId = gccrResult.Item2;
                    break;
                case "GCFN":
                    // Same integer rule as for GCCR, since int.Parse throws on non-numeric text.
                    int? authenticatorIdForGridCardFN = string.IsNullOrWhiteSpace(processWorkflowStepResponseRequest.AuthenticatorId) ? null : int.Parse(processWorkflowStepResponseRequest.AuthenticatorId);
                    if(authenticatorIdForGridCardFN != null)
                    {
                        // The chosen authenticator is remembered as text so later prompts in this
                        // step keep showing the same card.
                        sessionData.CurrentAuthenticatorId = authenticatorIdForGridCardFN.Value.ToString();
                    }

                    var gcfnResult = await ProcessGridCardFreeNavigation(sessionData.AuthenticationUser, processWorkflowStepResponseRequest.ResponseType, processWorkflowStepResponseRequest.Response, authenticatorIdForGridCardFN);
                    stepSuccess = gcfnResult.Item1;
                    sessionData.CurrentStepAssignmentId = gcfnResult.Item2;
                    break;
                case "ESMS":
                    // Each Entra-based method first loads the user's Azure AD identity source by
                    // IdentitySourceId and passes it with the UPN to the Azure authentication
                    // service.
                    var eSmsAzureAdIdentitySource = await _asyncAzureAdIdentitySourceRepository.GetByIdAsync(sessionData.AuthenticationUser.IdentitySourceId);
                    // WorkflowSubStepData must already hold a string from the step's earlier
                    // prompt. It is passed together with the typed code. A wrong code denies
                    // access immediately instead of allowing a retry.
                    var eSmsAccessResult = await _azureAuthenticationService.VerifyOneWaySms(eSmsAzureAdIdentitySource, sessionData.AuthenticationUser.Upn, (string)sessionData.WorkflowSubStepData, (string)processWorkflowStepResponseRequest.Response);
                    if (eSmsAccessResult.AuthenticationResult)
                    {
                        stepSuccess = true;
                        break;
                    }
                    else
                    {
                        return new AgentDenyAccessInstruction(sessionData.ServiceProviderType, "Access Denied");
                    }
                case "EPUSHNM":
                    var ePushNmAzureAdIdentitySource = await _asyncAzureAdIdentitySourceRepository.GetByIdAsync(sessionData.AuthenticationUser.IdentitySourceId);
                    // Polls for the result of a push tied to the value held in
                    // WorkflowSubStepData. A null result means there is no decision yet or an
                    // error occurred, and the user is re-prompted with the service's error
                    // message.
                    var ePushNmAccessResult = await _azureAuthenticationService.GetPushResponse(ePushNmAzureAdIdentitySource, sessionData.AuthenticationUser.Upn, (string)sessionData.WorkflowSubStepData);
                    // There are three outcomes: true passes, false denies, and null re-prompts
                    // without counting an attempt.
                    if (ePushNmAccessResult.AuthenticationResult != null)
                    {
                        if (ePushNmAccessResult.AuthenticationResult.Value)
                        {
                            stepSuccess = true;
                            break;
                        }
                        else
                        {
                            return new AgentDenyAccessInstruction(sessionData.ServiceProviderType, "Access Denied");
                        }

                    }
                    else
                    {
                        
                        return new AgentDisplayPromptInstruction(sessionData.ServiceProviderType, sessionData.SessionId, sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1], await GetAuthenticationMethodOptions(sessionData), sessionData.CurrentStep, sessionData.SessionWorkflowSteps.Count, null, null,null, sessionData.CurrentAuthenticatorId, ePushNmAccessResult.ErrorMessage);
                    }
                case "EPUSH":
                    var ePushAzureAdIdentitySource = await _asyncAzureAdIdentitySourceRepository.GetByIdAsync(sessionData.AuthenticationUser.IdentitySourceId);
                    // Unlike EPUSHNM, this sends a new push and waits for it. It uses the same
                    // three-way handling of the nullable result.
                    var ePushAccessResult = await _azureAuthenticationService.SendPushAndGetResponse(ePushAzureAdIdentitySource, sessionData.AuthenticationUser.Upn);
                    if (ePushAccessResult.AuthenticationResult != null)
                    {
                        if (ePushAccessResult.AuthenticationResult.Value)
                        {
                            stepSuccess = true;
                            break;
                        }
                        else
                        {
                            return new AgentDenyAccessInstruction(sessionData.ServiceProviderType, "Access Denied");
                        }

                    }
                    else
                    {
                        
                        return new AgentDisplayPromptInstruction(sessionData.ServiceProviderType, sessionData.SessionId, sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1], await GetAuthenticationMethodOptions(sessionData), sessionData.CurrentStep, sessionData.SessionWorkflowSteps.Count, null, null,null, sessionData.CurrentAuthenticatorId, ePushAccessResult.ErrorMessage);
                    }
                case "EVOICE":
                    var eVoiceAzureAdIdentitySource = await _asyncAzureAdIdentitySourceRepository.GetByIdAsync(sessionData.AuthenticationUser.IdentitySourceId);
                    // Places a call to the user's mobile phone and waits for the answer. The
                    // nullable result is handled the same way as the push cases.
                    var eVoiceAccessResult = await _azureAuthenticationService.MakeCallAndGetResponse(eVoiceAzureAdIdentitySource, sessionData.AuthenticationUser.Upn, EntraPhoneType.Mobile);
                    if (eVoiceAccessResult.AuthenticationResult != null)
                    {
                        if (eVoiceAccessResult.AuthenticationResult.Value)
                        {
                            stepSuccess = true;
                            break;
                        }
                        else
                        {
                            return new AgentDenyAccessInstruction(sessionData.ServiceProviderType, "Access Denied");
                        }
                    }
                    else
                    {
                        
                        return new AgentDisplayPromptInstruction(sessionData.ServiceProviderType, sessionData.SessionId, sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1], await GetAuthenticationMethodOptions(sessionData), sessionData.CurrentStep, sessionData.SessionWorkflowSteps.Count, null, null,null, sessionData.CurrentAuthenticatorId, eVoiceAccessResult.ErrorMessage);
                    }
                case "EVOICEOTP":
                    var eVoiceOtpAzureAdIdentitySource = await _asyncAzureAdIdentitySourceRepository.GetByIdAsync(sessionData.AuthenticationUser.IdentitySourceId);
                    // Verifies a typed voice-call code against the value held in
                    // WorkflowSubStepData. Any mismatch denies at once.
                    var eVoiceOtpAccessResult = await _azureAuthenticationService.VerifyVoiceOtp( eVoiceOtpAzureAdIdentitySource, sessionData.AuthenticationUser.Upn, (string)sessionData.WorkflowSubStepData, (string)processWorkflowStepResponseRequest.Response);
                    if (eVoiceOtpAccessResult.AuthenticationResult)
                    {
                        stepSuccess = true;
                        break;
                    }
                    else
                    {
                        return new AgentDenyAccessInstruction(sessionData.ServiceProviderType, "Access Denied");
                    }
                case "EOTP":
                    var eOtpAzureAdIdentitySource = await _asyncAzureAdIdentitySourceRepository.GetByIdAsync(sessionData.AuthenticationUser.IdentitySourceId);
                    // Checks a code from the phone app directly with the typed response. No
                    // earlier sub-step data is needed.
                    var eOtpAccessResult = await _azureAuthenticationService.VerifyPhoneAppOtp(eOtpAzureAdIdentitySource, sessionData.AuthenticationUser.Upn, (string)processWorkflowStepResponseRequest.Response);
                    if (eOtpAccessResult.AuthenticationResult)
                    {
                        stepSuccess = true;
                        break;
                    }
                    else
                    {
                        return new AgentDenyAccessInstruction(sessionData.ServiceProviderType, "Access Denied");
                    }
                default:
                    // An unknown method code in AuthMethods throws instead of returning an
                    // instruction, so every code stored in workflow steps must have a case here.
                    throw new NotSupportedException($"Authentication method {validAuthenticationMethodsForCurrentStep[0]} is not supported");
            }

            //Reject if step did not pass
            if (stepSuccess == false && sessionData.WorkflowStepAttemptCount>=2)
            {
                // The count is checked before it is incremented below. Counts of 0 and 1 allow a
                // retry and the third consecutive failure lands here, so a step allows three
                // tries. Example: failures raise the count to 1 and then 2, and the third failure
                // sees 2 and denies.
                await _activityLogService.Log(sessionData.AuthenticationUser.OrgId, $"{sessionData.AuthenticationUser.DisplayName} ({sessionData.AuthenticationUser.Upn})", sessionData.ApplicationName, sessionData.AuthenticationUser.IdentitySourceId, sessionData.ServiceType, $"Conditional Access Policy {sessionData.ConditionalAccessPolicyName} and Workflow {sessionData.WorkflowName}", ErrorType.AuthenticationFailure, ActivityType.SignIn);
                return new AgentDenyAccessInstruction(sessionData.ServiceProviderType, "Access Denied");
            }

            //Move to next step if this step passed
            if (stepSuccess)
            {
                // Only RFID, DFP and grid card methods can require a PIN. Every other method
                // leaves this false and goes straight on to the activation check and step advance.
                bool pinRequired = false;

                switch (validAuthenticationMethodsForCurrentStep[0])
                {
                    case "RFID":
                        var rfidPinTokenPolicies = await _asyncRfidTokenPolicyRepository.ListAsync(new RfidTokenPolicyByOrgIdSpecification(sessionData.AuthenticationUser.OrgId));
                        // The policy for the user's own identity source wins, and the org-wide
                        // policy with a null IdentitySourceId is the fallback. One of the two must
                        // exist because the result is dereferenced without a null check.
                        var rfidPinTokenPolicy = rfidPinTokenPolicies.FirstOrDefault(p => p.IdentitySourceId == sessionData.AuthenticationUser.IdentitySourceId) ?? rfidPinTokenPolicies.FirstOrDefault(p => p.IdentitySourceId == null);
                        pinRequired = rfidPinTokenPolicy.PinRequired;
                        break;
                    case "DFP":
                        var dfpPinTokenPolicies = await _asyncDeviceFingerprintTokenPolicyRepository.ListAsync(new DeviceFingerprintTokenPolicyByOrgIdSpecification(sessionData.AuthenticationUser.OrgId));
                        var dfpPinTokenPolicy = dfpPinTokenPolicies.FirstOrDefault(p => p.IdentitySourceId == sessionData.AuthenticationUser.IdentitySourceId) ?? dfpPinTokenPolicies.FirstOrDefault(p => p.IdentitySourceId == null);
                        pinRequired = dfpPinTokenPolicy.PinRequired;
                        break;
                    case "GCFN":
                    case "GCCR":
                        var gridCardTokenPolicies = await _asyncGridCardTokenPolicyRepository.ListAsync(new GridCardTokenPolicyByOrgIdSpecification(sessionData.AuthenticationUser.OrgId));
                        var gridCardTokenPolicy = gridCardTokenPolicies.FirstOrDefault(p => p.IdentitySourceId == sessionData.AuthenticationUser.IdentitySourceId) ?? gridCardTokenPolicies.FirstOrDefault(p => p.IdentitySourceId == null);
                        pinRequired = gridCardTokenPolicy.PinRequired;
                        break;
                }

                if (pinRequired)
                {
                    // The step is not advanced yet. CurrentStepAssignmentId is kept so the PIN
                    // branch can load the token, and the attempt counter is not reset, so earlier
                    // failures on this step still count toward the PIN limit.
                    sessionData.WorkflowSubStepType = WorkflowSubStepType.AuthenticatorPin;
                }
                else
                {
                    // Activation applies only to methods that matched a token assignment. Methods
                    // that left the id null skip straight to advancing.
                    if (sessionData.CurrentStepAssignmentId != null)
                    {
                        var currentStepTokenAssignment = await _asyncTokenAssignmentRepository.GetByIdAsync((int)sessionData.CurrentStepAssignmentId);

                        if (!currentStepTokenAssignment.Activated)
                        {
                            // Only RFID and DFP policies can demand activation here. An inactive
                            // grid card token advances without activation.
                            switch (sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1].AuthMethods.Split(",")[0]) //Here we are only considering the first authentication method for the current step
                            {
                                case "RFID":
                                    var rfidTokenPolicies = await _asyncRfidTokenPolicyRepository.ListAsync(new RfidTokenPolicyByOrgIdSpecification(sessionData.AuthenticationUser.OrgId));
                                    var rfidTokenPolicy = rfidTokenPolicies.FirstOrDefault(p => p.IdentitySourceId == sessionData.AuthenticationUser.IdentitySourceId) ?? rfidTokenPolicies.FirstOrDefault(p => p.IdentitySourceId == null);

                                    if (rfidTokenPolicy.ActivationRequired)
                                    {
                                        // The activation options are fetched before the sub-step
                                        // is set. The session is cached before returning because
                                        // the user's activation answer arrives in a later call
                                        // that reads it.
                                        var tokenSelfActivationOptions = await _tokenActivationService.GetTokenSelfActivationOptions(sessionData);
                                        sessionData.WorkflowSubStepType = WorkflowSubStepType.Activation;
                                        _memoryCache.Set(sessionData.SessionId, sessionData, DateTimeOffset.UtcNow.AddMinutes(20));
                                        return new AgentDisplayPromptInstruction(sessionData.ServiceProviderType, sessionData.SessionId, sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1], await GetAuthenticationMethodOptions(sessionData), sessionData.CurrentStep, sessionData.SessionWorkflowSteps.Count, WorkflowSubStepType.Activation, GetWorkflowSubStepPrompt(WorkflowSubStepType.Activation), tokenSelfActivationOptions, sessionData.CurrentAuthenticatorId);
                                    }
                                    break;
                                case "DFP":
                                    var dfpTokenPolicies = await _asyncDeviceFingerprintTokenPolicyRepository.ListAsync(new DeviceFingerprintTokenPolicyByOrgIdSpecification(sessionData.AuthenticationUser.OrgId));
                                    var dfpTokenPolicy = dfpTokenPolicies.FirstOrDefault(p => p.IdentitySourceId == sessionData.AuthenticationUser.IdentitySourceId) ?? dfpTokenPolicies.FirstOrDefault(p => p.IdentitySourceId == null);

                                    if (dfpTokenPolicy.ActivationRequired)
                                    {
                                        var tokenSelfActivationOptions = await _tokenActivationService.GetTokenSelfActivationOptions(sessionData);
                                        sessionData.WorkflowSubStepType = WorkflowSubStepType.Activation;
                                        _memoryCache.Set(sessionData.SessionId, sessionData, DateTimeOffset.UtcNow.AddMinutes(20));
                                        return new AgentDisplayPromptInstruction(sessionData.ServiceProviderType, sessionData.SessionId, sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1], await GetAuthenticationMethodOptions(sessionData), sessionData.CurrentStep, sessionData.SessionWorkflowSteps.Count, WorkflowSubStepType.Activation, GetWorkflowSubStepPrompt(WorkflowSubStepType.Activation), tokenSelfActivationOptions, sessionData.CurrentAuthenticatorId);
                                    }
                                    break;
                            }
                        }
                    }

                    // The steps below reset all per-step state before moving on. Challenge data,
                    // attempts, sub-step, assignment and authenticator must not leak into the next
                    // step's checks.
                    sessionData.ChallengeDataByAuthCode.Clear();
                    // Incrementing past the last step is what triggers the grant below. Example:
                    // with 2 steps, passing step 2 makes CurrentStep 3, and 3 is greater than 2.
                    sessionData.CurrentStep++;
                    sessionData.WorkflowStepAttemptCount = 0;
                    sessionData.WorkflowSubStepType = null;
                    sessionData.CurrentStepAssignmentId = null;
                    sessionData.CurrentAuthenticatorId = null;
                }
            }
            else
            {
                // A DFP failure that matched no assignment re-prompts at once, without counting an
                // attempt or writing the cache. The code tells the client whether the
                // fingerprint's part before the first "_" is a known token: 200404 if known and
                // 404404 if not. Example: a response "abc_123" looks up "abc".
                if (validAuthenticationMethodsForCurrentStep[0] == "DFP" && sessionData.CurrentStepAssignmentId == null)
                {
                    return new AgentDisplayPromptInstruction(sessionData.ServiceProviderType, sessionData.SessionId, sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1], await GetAuthenticationMethodOptions(sessionData), sessionData.CurrentStep, sessionData.SessionWorkflowSteps.Count, sessionData.WorkflowSubStepType, GetWorkflowSubStepPrompt(sessionData.WorkflowSubStepType), null, sessionData.CurrentAuthenticatorId, null, await DoesTokenExist(sessionData.AuthenticationUser.OrgId, ((string)processWorkflowStepResponseRequest.Response).Split("_")[0]) ? 200404 : 404404);
                }

                // Only a failure reaches here, and the limit check above already passed for this
                // failure.
                sessionData.WorkflowStepAttemptCount++;
            }

            // This also holds after a failure or after a PIN sub-step was opened, because
            // CurrentStep did not move. The user is prompted again for the same step.
            if (sessionData.CurrentStep <= sessionData.SessionWorkflowSteps.Count)
            {
                // Each save resets the 20-minute absolute expiry from now, so the timeout limits
                // the time between answers rather than the whole login.
                _memoryCache.Set(sessionData.SessionId, sessionData, DateTimeOffset.UtcNow.AddMinutes(20));

                if (!stepSuccess)
                {
                    // Remaining attempts are derived from a limit of three. Example: after the
                    // first failure the count is 1, so the log says 2 attempts remaining.
                    await _activityLogService.Log(sessionData.AuthenticationUser.OrgId, $"{sessionData.AuthenticationUser.DisplayName} ({sessionData.AuthenticationUser.Upn})", sessionData.ApplicationName, sessionData.AuthenticationUser.IdentitySourceId, sessionData.ServiceType, $"Conditional Access Policy {sessionData.ConditionalAccessPolicyName} and Workflow {sessionData.WorkflowName}. Incorrect response entered. {3 - sessionData.WorkflowStepAttemptCount} attempts remaining", ErrorType.AuthenticationFailure, ActivityType.SignIn);
                }

                // The prompt includes the sub-step type and its text, so when a PIN was just
                // required the client asks for the PIN instead of repeating the method.
                return new AgentDisplayPromptInstruction(sessionData.ServiceProviderType, sessionData.SessionId, sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1], await GetAuthenticationMethodOptions(sessionData), sessionData.CurrentStep, sessionData.SessionWorkflowSteps.Count, sessionData.WorkflowSubStepType, GetWorkflowSubStepPrompt(sessionData.WorkflowSubStepType), null, sessionData.CurrentAuthenticatorId, stepSuccess ? null : "Incorrect response. Please try again.");
            }
            else
            {
                // The session stays cached even after success, still with a 20-minute expiry.
                _memoryCache.Set(sessionData.SessionId, sessionData, DateTimeOffset.UtcNow.AddMinutes(20));
                await _activityLogService.Log(sessionData.AuthenticationUser.OrgId, $"{sessionData.AuthenticationUser.DisplayName} ({sessionData.AuthenticationUser.Upn})", sessionData.ApplicationName, sessionData.AuthenticationUser.IdentitySourceId, sessionData.ServiceType, $"Conditional Access Policy {sessionData.ConditionalAccessPolicyName} and Workflow {sessionData.WorkflowName}", ErrorType.Success, ActivityType.SignIn);
                return new AgentGrantAccessInstruction(sessionData.ServiceProviderType);
            }
        }
        else
        {
            // The sub-step branches below all rely on CurrentStepAssignmentId having been set by
            // the step that opened them, since each casts it to int.
            switch (sessionData.WorkflowSubStepType.Value)
            {
                case WorkflowSubStepType.AuthenticatorPin:
                    // Loaded before the PIN check because the check needs the assignment, and the
                    // PIN-change and activation decisions below read its flags.
                    var currentStepTokenAssignmentForPinValidation = await _asyncTokenAssignmentRepository.GetByIdAsync((int)sessionData.CurrentStepAssignmentId);

                    stepSuccess = false;

                    try
                    {
                        // An ArgumentException re-prompts for the PIN with its message and counts
                        // no attempt. Only a false result counts toward the limit.
                        stepSuccess = await ProcessServerPin(sessionData.Username, sessionData.AuthenticationUser,processWorkflowStepResponseRequest.ResponseType, processWorkflowStepResponseRequest.Response, currentStepTokenAssignmentForPinValidation);
                    }
                    catch (ArgumentException e)
                    {
                        return new AgentDisplayPromptInstruction(sessionData.ServiceProviderType, sessionData.SessionId, sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1], await GetAuthenticationMethodOptions(sessionData), sessionData.CurrentStep, sessionData.SessionWorkflowSteps.Count, WorkflowSubStepType.AuthenticatorPin, GetWorkflowSubStepPrompt(WorkflowSubStepType.AuthenticatorPin), null, sessionData.CurrentAuthenticatorId, e.Message);
                    }

                    // Uses the same three-try rule as the main step, and the counter carries over
                    // from that step. Example: one failed step answer followed by a pass leaves
                    // the count at 1, so two wrong PINs then deny.
                    if (!stepSuccess && sessionData.WorkflowStepAttemptCount >= 2)
                    {
                        await _activityLogService.Log(sessionData.AuthenticationUser.OrgId, $"{sessionData.AuthenticationUser.DisplayName} ({sessionData.AuthenticationUser.Upn})", sessionData.ApplicationName, sessionData.AuthenticationUser.IdentitySourceId, sessionData.ServiceType, $"Conditional Access Policy {sessionData.ConditionalAccessPolicyName} and Workflow {sessionData.WorkflowName}. Server PIN incorrect", ErrorType.AuthenticationFailure, ActivityType.SignIn);
                        return new AgentDenyAccessInstruction(sessionData.ServiceProviderType, "Access Denied");
                    }
                    else if (stepSuccess)
                    {
                        bool tokenNeedsPinChange = false;

                        // PinChangeAtNextLogin is nullable, and null is treated as false.
                        if (currentStepTokenAssignmentForPinValidation.PinChangeAtNextLogin != null && (bool)currentStepTokenAssignmentForPinValidation.PinChangeAtNextLogin)
                        {
                            tokenNeedsPinChange = true;
                        }

                        if (!tokenNeedsPinChange)
                        {
                            var pinPolicies = await _asyncPinPolicyRepository.ListAsync(new PinPolicyByOrgIdSpecification(sessionData.AuthenticationUser.OrgId));
                            var pinPolcy = pinPolicies.FirstOrDefault(p => p.IdentitySourceId == sessionData.AuthenticationUser.IdentitySourceId) ?? pinPolicies.FirstOrDefault(p => p.IdentitySourceId == null);

                            // A lifetime of zero or less turns expiry off. When it is on,
                            // PinSetDate must be set. Example: a 90-day lifetime with the PIN set
                            // 91 days ago gives TotalDays of about 91, which is more than 90, so a
                            // change is forced.
                            if (pinPolcy.PinLifeTimeInDays > 0)
                            {
                                var timeSincePinSet = DateTime.UtcNow - currentStepTokenAssignmentForPinValidation.PinSetDate.Value;
                                if (timeSincePinSet.TotalDays > pinPolcy.PinLifeTimeInDays)
                                {
                                    tokenNeedsPinChange = true;
                                }
                            }
                        }

                        if (tokenNeedsPinChange)
                        {
                            // The step stays open and the assignment id is kept, so the PIN-change
                            // branch can load the same token on the next call.
                            sessionData.WorkflowSubStepType = WorkflowSubStepType.AuthenticatorPinChange;
                            _memoryCache.Set(sessionData.SessionId, sessionData, DateTimeOffset.UtcNow.AddMinutes(20));
                            return new AgentDisplayPromptInstruction(sessionData.ServiceProviderType, sessionData.SessionId, sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1], await GetAuthenticationMethodOptions(sessionData), sessionData.CurrentStep, sessionData.SessionWorkflowSteps.Count, WorkflowSubStepType.AuthenticatorPinChange, GetWorkflowSubStepPrompt(WorkflowSubStepType.AuthenticatorPinChange), null, sessionData.CurrentAuthenticatorId);
                        }
                        else
                        {
                            // Activation is checked only after the PIN has passed and needs no
                            // change. A required PIN change defers activation to the PIN-change
                            // branch.
                            if (!currentStepTokenAssignmentForPinValidation.Activated)
                            {
                                var validAuthenticationMethodsForCurrentStep = sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1].AuthMethods.Split(",");
                                switch (validAuthenticationMethodsForCurrentStep[0]) //Here we are only considering the first authentication method for the current step
                                {
                                    case "RFID":
                                        var rfidTokenPolicies = await _asyncRfidTokenPolicyRepository.ListAsync(new RfidTokenPolicyByOrgIdSpecification(sessionData.AuthenticationUser.OrgId));
                                        var rfidTokenPolicy = rfidTokenPolicies.FirstOrDefault(p => p.IdentitySourceId == sessionData.AuthenticationUser.IdentitySourceId) ?? rfidTokenPolicies.FirstOrDefault(p => p.IdentitySourceId == null);

                                        if (rfidTokenPolicy.ActivationRequired)
                                        {
                                            var tokenSelfActivationOptions = await _tokenActivationService.GetTokenSelfActivationOptions(sessionData);
                                            sessionData.WorkflowSubStepType = WorkflowSubStepType.Activation;
                                            _memoryCache.Set(sessionData.SessionId, sessionData, DateTimeOffset.UtcNow.AddMinutes(20));
                                            return new AgentDisplayPromptInstruction(sessionData.ServiceProviderType, sessionData.SessionId, sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1], await GetAuthenticationMethodOptions(sessionData), sessionData.CurrentStep, sessionData.SessionWorkflowSteps.Count, WorkflowSubStepType.Activation,  GetWorkflowSubStepPrompt(WorkflowSubStepType.Activation),tokenSelfActivationOptions, sessionData.CurrentAuthenticatorId);
                                        }
                                        break;
                                    case "DFP":
                                        var dfpTokenPolicies = await _asyncDeviceFingerprintTokenPolicyRepository.ListAsync(new DeviceFingerprintTokenPolicyByOrgIdSpecification(sessionData.AuthenticationUser.OrgId));
                                        var dfpTokenPolicy = dfpTokenPolicies.FirstOrDefault(p => p.IdentitySourceId == sessionData.AuthenticationUser.IdentitySourceId) ?? dfpTokenPolicies.FirstOrDefault(p => p.IdentitySourceId == null);

                                        if (dfpTokenPolicy.ActivationRequired)
                                        {
                                            var tokenSelfActivationOptions = await _tokenActivationService.GetTokenSelfActivationOptions(sessionData);
                                            sessionData.WorkflowSubStepType = WorkflowSubStepType.Activation;
                                            _memoryCache.Set(sessionData.SessionId, sessionData, DateTimeOffset.UtcNow.AddMinutes(20));
                                            return new AgentDisplayPromptInstruction(sessionData.ServiceProviderType, sessionData.SessionId, sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1], await GetAuthenticationMethodOptions(sessionData), sessionData.CurrentStep, sessionData.SessionWorkflowSteps.Count, WorkflowSubStepType.Activation, GetWorkflowSubStepPrompt(WorkflowSubStepType.Activation), tokenSelfActivationOptions, sessionData.CurrentAuthenticatorId);
                                        }
                                        break;
                                }
                            }

                            // The same reset as in the main branch, leaving the session clean for
                            // the next step.
                            sessionData.ChallengeDataByAuthCode.Clear();
                            sessionData.CurrentStep++;
                            sessionData.CurrentAuthenticatorId = null;
                            sessionData.WorkflowStepAttemptCount = 0;
                            sessionData.WorkflowSubStepType = null;
                            sessionData.CurrentStepAssignmentId = null;
                        }

                        
                    }
                    else
                    {
                        // A wrong PIN leaves the sub-step at AuthenticatorPin, so the next
                        // response is again treated as a PIN.
                        sessionData.WorkflowStepAttemptCount++;
                    }

                    // After a successful PIN with no change or activation pending, CurrentStep has
                    // moved on. Otherwise the session is still on the same step.
                    if (sessionData.CurrentStep <= sessionData.SessionWorkflowSteps.Count)
                    {
                        _memoryCache.Set(sessionData.SessionId, sessionData, DateTimeOffset.UtcNow.AddMinutes(20));

                        if (!stepSuccess)
                        {
                            await _activityLogService.Log(sessionData.AuthenticationUser.OrgId, $"{sessionData.AuthenticationUser.DisplayName} ({sessionData.AuthenticationUser.Upn})", sessionData.ApplicationName, sessionData.AuthenticationUser.IdentitySourceId, sessionData.ServiceType, $"Conditional Access Policy {sessionData.ConditionalAccessPolicyName} and Workflow {sessionData.WorkflowName}. Incorrect server pin entered. {3 - sessionData.WorkflowStepAttemptCount} attempts remaining", ErrorType.AuthenticationFailure, ActivityType.SignIn);
                            // A failed PIN explicitly re-prompts for the PIN sub-step with an
                            // error text. The remaining-attempts count follows the same three-try
                            // arithmetic as the main step.
                            return new AgentDisplayPromptInstruction(sessionData.ServiceProviderType, sessionData.SessionId, sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1], await GetAuthenticationMethodOptions(sessionData), sessionData.CurrentStep, sessionData.SessionWorkflowSteps.Count, WorkflowSubStepType.AuthenticatorPin, GetWorkflowSubStepPrompt(WorkflowSubStepType.AuthenticatorPin), null, sessionData.CurrentAuthenticatorId, "Incorrect response. Please try again.");
                        }
                        else
                        {
                            // After a successful PIN the next step is shown with no sub-step.
                            return new AgentDisplayPromptInstruction(sessionData.ServiceProviderType, sessionData.SessionId, sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1], await GetAuthenticationMethodOptions(sessionData), sessionData.CurrentStep, sessionData.SessionWorkflowSteps.Count, null, null,null, sessionData.CurrentAuthenticatorId);
                        }
                    }
                    else
                    {
                        _memoryCache.Set(sessionData.SessionId, sessionData, DateTimeOffset.UtcNow.AddMinutes(20));
                        // Passing the PIN on the final step grants access and logs a success, as
                        // the main branch does.
                        await _activityLogService.Log(sessionData.AuthenticationUser.OrgId, $"{sessionData.AuthenticationUser.DisplayName} ({sessionData.AuthenticationUser.Upn})", sessionData.ApplicationName, sessionData.AuthenticationUser.IdentitySourceId, sessionData.ServiceType, $"Conditional Access Policy {sessionData.ConditionalAccessPolicyName} and Workflow {sessionData.WorkflowName}", ErrorType.Success, ActivityType.SignIn);
                        return new AgentGrantAccessInstruction(sessionData.ServiceProviderType);
                    }
                // A rejected new PIN re-prompts indefinitely, because this branch never touches
                // WorkflowStepAttemptCount.
                case WorkflowSubStepType.AuthenticatorPinChange:
                    // Only NPS extension clients confirm the new PIN twice. Other clients go
                    // straight to the update with a single entry.
                    if (sessionData.ServiceProviderType == ServiceProviderType.NpsExtensionClient)
                    {
                        //Handle double entry for windows change
                        if (sessionData.WorkflowSubStepData == null)
                        {
                            // The first entry is held in WorkflowSubStepData and compared on the
                            // next call. The return asks for a second entry, and nothing is saved
                            // to the token yet.
                            sessionData.WorkflowSubStepData = processWorkflowStepResponseRequest.Response;
                            _memoryCache.Set(sessionData.SessionId, sessionData, DateTimeOffset.UtcNow.AddMinutes(20));
                            return new AgentDisplayPromptInstruction(sessionData.ServiceProviderType, sessionData.SessionId, sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1], await GetAuthenticationMethodOptions(sessionData), sessionData.CurrentStep, sessionData.SessionWorkflowSteps.Count, WorkflowSubStepType.AuthenticatorPinChange, "Please re-enter new pin to confirm change", null, sessionData.CurrentAuthenticatorId);
                        }
                        else if (((string)sessionData.WorkflowSubStepData != (string)processWorkflowStepResponseRequest.Response))
                        {
                            // On a mismatch the stored first entry is cleared, so the next answer
                            // starts a new pair instead of being compared to the old one.
                            sessionData.WorkflowSubStepData = null;
                            _memoryCache.Set(sessionData.SessionId, sessionData, DateTimeOffset.UtcNow.AddMinutes(20));
                            return new AgentDisplayPromptInstruction(sessionData.ServiceProviderType, sessionData.SessionId, sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1], await GetAuthenticationMethodOptions(sessionData), sessionData.CurrentStep, sessionData.SessionWorkflowSteps.Count, WorkflowSubStepType.AuthenticatorPinChange, GetWorkflowSubStepPrompt(WorkflowSubStepType.AuthenticatorPinChange), null, sessionData.CurrentAuthenticatorId, "PIN did not match");
                        }
                    }

                    // Reached either by a non-NPS client or by a matching second entry for NPS. In
                    // both cases the current response is the new PIN.
                    var currentStepTokenAssignmentForPinChangeValidation = await _asyncTokenAssignmentRepository.GetByIdAsync((int)sessionData.CurrentStepAssignmentId);

                    // The PIN service decides whether the new PIN is acceptable. Its error message
                    // is shown on failure and the user stays in this sub-step.
                    var updateServerPinResult = await _tokenPinService.UpdateServerPin(currentStepTokenAssignmentForPinChangeValidation, (string)processWorkflowStepResponseRequest.Response);

                    if (updateServerPinResult.Success)
                    {
                        // Activation may still be required after a PIN change, and it is checked
                        // in the same way as after a PIN check.
                        if (!currentStepTokenAssignmentForPinChangeValidation.Activated)
                        {
                            var validAuthenticationMethodsForCurrentStep = sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1].AuthMethods.Split(",");
                            switch (validAuthenticationMethodsForCurrentStep[0]) //Here we are only considering the first authentication method for the current step
                            {
                                case "RFID":
                                    var rfidTokenPolicies = await _asyncRfidTokenPolicyRepository.ListAsync(new RfidTokenPolicyByOrgIdSpecification(sessionData.AuthenticationUser.OrgId));
                                    var rfidTokenPolicy = rfidTokenPolicies.FirstOrDefault(p => p.IdentitySourceId == sessionData.AuthenticationUser.IdentitySourceId) ?? rfidTokenPolicies.FirstOrDefault(p => p.IdentitySourceId == null);

                                    if (rfidTokenPolicy.ActivationRequired)
                                    {
                                        var tokenSelfActivationOptions = await _tokenActivationService.GetTokenSelfActivationOptions(sessionData);
                                        sessionData.WorkflowSubStepType = WorkflowSubStepType.Activation;
                                        _memoryCache.Set(sessionData.SessionId, sessionData, DateTimeOffset.UtcNow.AddMinutes(20));
                                        return new AgentDisplayPromptInstruction(sessionData.ServiceProviderType, sessionData.SessionId, sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1], await GetAuthenticationMethodOptions(sessionData), sessionData.CurrentStep, sessionData.SessionWorkflowSteps.Count, WorkflowSubStepType.Activation, GetWorkflowSubStepPrompt(WorkflowSubStepType.Activation), tokenSelfActivationOptions, sessionData.CurrentAuthenticatorId);
                                    }
                                    break;
                                case "DFP":
                                    var dfpTokenPolicies = await _asyncDeviceFingerprintTokenPolicyRepository.ListAsync(new DeviceFingerprintTokenPolicyByOrgIdSpecification(sessionData.AuthenticationUser.OrgId));
                                    var dfpTokenPolicy = dfpTokenPolicies.FirstOrDefault(p => p.IdentitySourceId == sessionData.AuthenticationUser.IdentitySourceId) ?? dfpTokenPolicies.FirstOrDefault(p => p.IdentitySourceId == null);

                                    if (dfpTokenPolicy.ActivationRequired)
                                    {
                                        var tokenSelfActivationOptions = await _tokenActivationService.GetTokenSelfActivationOptions(sessionData);
                                        sessionData.WorkflowSubStepType = WorkflowSubStepType.Activation;
                                        _memoryCache.Set(sessionData.SessionId, sessionData, DateTimeOffset.UtcNow.AddMinutes(20));
                                        return new AgentDisplayPromptInstruction(sessionData.ServiceProviderType, sessionData.SessionId, sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1], await GetAuthenticationMethodOptions(sessionData), sessionData.CurrentStep, sessionData.SessionWorkflowSteps.Count, WorkflowSubStepType.Activation, GetWorkflowSubStepPrompt(WorkflowSubStepType.Activation), tokenSelfActivationOptions, sessionData.CurrentAuthenticatorId);
                                    }
                                    break;
                            }
                        }
                    
                        // Advances the step after a successful change, using the same reset as the
                        // other branches.
                        sessionData.WorkflowSubStepType = null;
                        sessionData.CurrentStepAssignmentId = null;
                        sessionData.CurrentAuthenticatorId = null;
                        sessionData.ChallengeDataByAuthCode.Clear();
                        sessionData.CurrentStep++;
                        sessionData.WorkflowStepAttemptCount = 0;
                        if (sessionData.CurrentStep <= sessionData.SessionWorkflowSteps.Count)
                        {
                            _memoryCache.Set(sessionData.SessionId, sessionData, DateTimeOffset.UtcNow.AddMinutes(20));
                            return new AgentDisplayPromptInstruction(sessionData.ServiceProviderType, sessionData.SessionId, sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1], await GetAuthenticationMethodOptions(sessionData), sessionData.CurrentStep, sessionData.SessionWorkflowSteps.Count, null, null, null, sessionData.CurrentAuthenticatorId);
                        }
                        else
                        {
                            _memoryCache.Set(sessionData.SessionId, sessionData, DateTimeOffset.UtcNow.AddMinutes(20));
                            await _activityLogService.Log(sessionData.AuthenticationUser.OrgId, $"{sessionData.AuthenticationUser.DisplayName} ({sessionData.AuthenticationUser.Upn})", sessionData.ApplicationName, sessionData.AuthenticationUser.IdentitySourceId, sessionData.ServiceType, $"Conditional Access Policy {sessionData.ConditionalAccessPolicyName} and Workflow {sessionData.WorkflowName}", ErrorType.Success, ActivityType.SignIn);
                            return new AgentGrantAccessInstruction(sessionData.ServiceProviderType);
                        }
                    }
                    else
                    {
                        // Asks again for a new PIN and shows the service's reason for rejecting
                        // the previous one.
                        return new AgentDisplayPromptInstruction(sessionData.ServiceProviderType, sessionData.SessionId, sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1], await GetAuthenticationMethodOptions(sessionData), sessionData.CurrentStep, sessionData.SessionWorkflowSteps.Count, WorkflowSubStepType.AuthenticatorPinChange, "Please enter a new PIN", null, sessionData.CurrentAuthenticatorId, updateServerPinResult.ErrorMessage);
                    }
                case WorkflowSubStepType.Activation:
                    // Activates the token assignment recorded for this step, using the session
                    // username and the raw response.
                    var tokenActivationResult = await _tokenActivationService.ActivateToken((int)sessionData.CurrentStepAssignmentId, sessionData.Username, processWorkflowStepResponseRequest.ResponseType, processWorkflowStepResponseRequest.Response);

                    // Success both advances and clears the sub-step, so the next prompt is for the
                    // following step.
                    if (tokenActivationResult.Success)
                    {
                        sessionData.ChallengeDataByAuthCode.Clear();
                        sessionData.CurrentStep++;
                        sessionData.CurrentAuthenticatorId = null;
                        sessionData.WorkflowStepAttemptCount = 0;
                        sessionData.WorkflowSubStepType = null;
                        sessionData.CurrentStepAssignmentId = null;
                    }
                    else
                    {
                        // Here the counter is incremented before the limit check. Two failures
                        // reach 2 and deny, and any failures carried over from the step itself
                        // count as well.
                        sessionData.WorkflowStepAttemptCount++;
                    }

                    // Denies and logs once the failure count reaches two.
                    if (!tokenActivationResult.Success && sessionData.WorkflowStepAttemptCount >= 2)
                    {
                        await _activityLogService.Log(sessionData.AuthenticationUser.OrgId, $"{sessionData.AuthenticationUser.DisplayName} ({sessionData.AuthenticationUser.Upn})", sessionData.ApplicationName, sessionData.AuthenticationUser.IdentitySourceId, sessionData.ServiceType, $"Conditional Access Policy {sessionData.ConditionalAccessPolicyName} and Workflow {sessionData.WorkflowName}. Activation code incorrect", ErrorType.AuthenticationFailure, ActivityType.SignIn);
                        return new AgentDenyAccessInstruction(sessionData.ServiceProviderType, "Access Denied");
                    }
                    else if(sessionData.CurrentStep <= sessionData.SessionWorkflowSteps.Count)
                    {
                        _memoryCache.Set(sessionData.SessionId, sessionData, DateTimeOffset.UtcNow.AddMinutes(20));
                        // Serves both outcomes. After a failure the Activation sub-step is still
                        // set, and the prompt repeats with the activation options and the error.
                        // After a success the sub-step is null, so the next step is shown without
                        // a sub-step prompt.
                        return new AgentDisplayPromptInstruction(sessionData.ServiceProviderType, sessionData.SessionId, sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1], await GetAuthenticationMethodOptions(sessionData), sessionData.CurrentStep, sessionData.SessionWorkflowSteps.Count, sessionData.WorkflowSubStepType, sessionData.WorkflowSubStepType==null ? null : GetWorkflowSubStepPrompt(sessionData.WorkflowSubStepType.Value), await _tokenActivationService.GetTokenSelfActivationOptions(sessionData), sessionData.CurrentAuthenticatorId, tokenActivationResult.Success ? null : tokenActivationResult.ErrorMessage);

                    }
                    else
                    {
                        // A successful activation on the final step grants access directly.
                        _memoryCache.Set(sessionData.SessionId, sessionData, DateTimeOffset.UtcNow.AddMinutes(20));
                        return new AgentGrantAccessInstruction(sessionData.ServiceProviderType);
                        
                    }
                default:
                    // Any sub-step type without a case above throws.
                    throw new NotSupportedException($"Workflow sub step {sessionData.WorkflowSubStepType.Value} is not supported");
            }
        }
    }
}
