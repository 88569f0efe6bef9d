/*
 * Turns an agent's answer to an authentication workflow step into the next AgentInstruction, and
 * lists the authentication methods a user or a session step can offer.
 * ProcessWorkflowStepResponseAsync branches on the request's ResponseType. Entra responses produce
 * instructions that repeat the current step number with result sub-steps. Local device
 * fingerprint, RFID and grid card responses check the answer against the user's stored tokens; on
 * success they call MoveToNext on the step, ask _workflowStepHandlerDispatcherService for the next
 * step's instruction and put result sub-steps in front of its first step.
 * ProcessWorkflowStepResponse keeps the session in _memoryCache under the request's SessionId,
 * dispatches on the class of the response object, drops the cache entry when access is granted,
 * denied or cancelled, and stores it again with a 20-minute expiry after it records an
 * authenticator.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.Helpers;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Specifications;
using OtpNet;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using System;

// Methods of another version of AuthenticationWorkflowService, moved here from
// AuthenticationWorkflowService.RfidAndDeviceFingerprintResponses.cs and .SessionData.cs. They use
// fields, services and types that no other file of this version has, nothing calls them, and
// .WorkflowStepResponse.cs's ProcessWorkflowStepResponse and .AuthenticationMethodOptions.cs's
// GetAuthenticationMethodOptions do their work; so this file stays out of the build
// (src/ApplicationCore.csproj, Compile Remove) and the README names it.
namespace ApplicationCore.Services
{
    public partial class AuthenticationWorkflowService
    {
        /// <summary>
        /// Builds the agent's next instruction from one step response. Most branches do one of two
        /// things. They answer for the same step, with StepNumber set to the step's Position plus
        /// one, so Position 0 is sent as step 1. Or they call MoveToNext and reuse the dispatcher's
        /// instruction for the next step; PinlessActivationAcknowledgement does only this. A
        /// ResponseType with no branch ends in the ArgumentException at the bottom.
        /// </summary>
        public async Task<AgentInstruction> ProcessWorkflowStepResponseAsync(ProcessWorkflowStepResponseRequest processWorkflowStepResponseRequest)
        {
            var response = processWorkflowStepResponseRequest.Response;
            var responseType = processWorkflowStepResponseRequest.ResponseType;
            // SessionWorkflowStep supplies everything the branches need besides the response: the
            // AuthenticationUser whose tokens are checked, the AuthenticationSessionId echoed
            // back, the Position used for step numbers, the earlier WorkflowStepResults, and
            // MoveToNext.
            var sessionWorkflowStep = processWorkflowStepResponseRequest.SessionWorkflowStep;

            // For a one-way call response the agent is told to start again from a method choice.
            // The user's available methods are loaded, and a TwoWayCall method must be among them,
            // or InvalidOperationException is thrown before any instruction is built.
            if (responseType == WorkflowStepResponseType.EntraOneWayCall)
            {
                var authMethods = await _authenticationUserService.GetAvailableAuthenticationMethodsForUserAsync(sessionWorkflowStep.AuthenticationUser);
                var twoWayCallMethod = authMethods.FirstOrDefault(x => x.ServiceProviderType == ServiceProviderType.TwoWayCall);
                if (twoWayCallMethod == null)
                    throw new InvalidOperationException("TwoWayCall auth method not found");
                    
                // The three sub-steps are listed in the order the agent meets them: pick a method
                // from authMethods, then get the phone call information with TwoWayCall
                // preselected, then report the call result.
                return new AgentInstruction
                {
                    AgentInstructionType = AgentInstructionType.Authenticate,
                    AgentInstructionId = -1,
                    AuthenticationSessionId = sessionWorkflowStep.AuthenticationSessionId,
                    WorkflowStepParameters = new Dictionary<string, object>(),
                    Steps = new List<Step>
                    {
                        new Step()
                        {
                            // Position plus one gives the step number sent to the agent, so the
                            // instruction stays on the current step rather than the next one.
                            StepNumber = sessionWorkflowStep.Position + 1,
                            StepType = StepType.Authentication,
                            SubSteps = new List<SubStep>()
                            {
                                new SubStep
                                {
                                    Label = "SelectAuthenticationMethod",
                                    WorkflowSubStepType = WorkflowSubStepType.SelectAuthenticationMethod, //this will tell the agent to present the authentication options to the user and get their selection (i.e. TWOWAYCALL vs SMS vs Hardware Token etc)
                                    AuthenticationMethods = authMethods,
                                },
                                new SubStep
                                {
                                    Label = "TwoWayCall",
                                    WorkflowSubStepType = WorkflowSubStepType.EntraGetPhoneCallInfo, //this will tell the agent to request authentication as determined by the workflow and the user's selection
                                    SelectedAuthenticationMethod = twoWayCallMethod
                                },
                                new SubStep
                                {
                                    Label = "TwoWayCallResult",
                                    WorkflowSubStepType = WorkflowSubStepType.TwoWayCallResult,
                                }
                            },
                        },
                    }
                };
            }
            else if (responseType == WorkflowStepResponseType.EntraVerifyOneWaySMS)
            {
                // MoveToNext is not called here. The reply repeats the current step number and
                // holds one EntraVerifyOneWaySmsResult sub-step with no Result set.
                return new AgentInstruction
                {
                    AgentInstructionType = AgentInstructionType.Authenticate,
                    AgentInstructionId = -1,
                    AuthenticationSessionId = sessionWorkflowStep.AuthenticationSessionId,
                    WorkflowStepParameters = new Dictionary<string, object>(),
                    
                    Steps = new List<Step>
                    {
                        new Step()
                        {
                            StepNumber = sessionWorkflowStep.Position + 1,
                            StepType = StepType.Authentication,
                            SubSteps = new List<SubStep>()
                            {
                                new SubStep
                                {
                                    Label = "EntraVerifyOneWaySmsResult",
                                    WorkflowSubStepType = WorkflowSubStepType.EntraVerifyOneWaySmsResult,
                                }
                            },
                        },
                    }
                };
            }
            else if (responseType == WorkflowStepResponseType.EntraVerifySoftwareOTP)
            {
                // Like the SMS branch, the reply repeats the current step and holds a single
                // sub-step. For this response type that sub-step is of type
                // EntraVerifyVoiceOtpResult.
                return new AgentInstruction
                {
                    AgentInstructionType = AgentInstructionType.Authenticate,
                    AgentInstructionId = -1,
                    AuthenticationSessionId = sessionWorkflowStep.AuthenticationSessionId,
                    WorkflowStepParameters = new Dictionary<string, object>(),
                    
                    Steps = new List<Step>
                    {
                        new Step()
                        {
                            StepNumber = sessionWorkflowStep.Position + 1,
                            StepType = StepType.Authentication,
                            SubSteps = new List<SubStep>()
                            {
                                new SubStep
                                {
                                    Label = "EntraVerifyVoiceOtpResult",
                                    WorkflowSubStepType = WorkflowSubStepType.EntraVerifyVoiceOtpResult,
                                }
                            },
                        },
                    }
                };
            }
            else if (responseType == WorkflowStepResponseType.EntraVerifyPhoneAppOTP)
            {
                // Same shape as the SMS branch, with one EntraVerifyPhoneAppOtpResult sub-step and
                // no Result.
                return new AgentInstruction
                {
                    AgentInstructionType = AgentInstructionType.Authenticate,
                    AgentInstructionId = -1,
                    AuthenticationSessionId = sessionWorkflowStep.AuthenticationSessionId,
                    WorkflowStepParameters = new Dictionary<string, object>(),
                    
                    Steps = new List<Step>
                    {
                        new Step()
                        {
                            StepNumber = sessionWorkflowStep.Position + 1,
                            StepType = StepType.Authentication,
                            SubSteps = new List<SubStep>()
                            {
                                new SubStep
                                {
                                    Label = "EntraVerifyPhoneAppOTPResult",
                                    WorkflowSubStepType = WorkflowSubStepType.EntraVerifyPhoneAppOtpResult,
                                }
                            },
                        },
                    }
                };
            }
            else if (responseType == WorkflowStepResponseType.EntraPushAuthentication)
            {
                // LastOrDefault picks the most recent EntraPushAuthenticationSent result. When a
                // push was sent more than once, the latest token is checked. With none sent, the
                // value is null.
                var pushAuthenticationSentResult = sessionWorkflowStep.WorkflowStepResults.LastOrDefault(workflowStepResult => workflowStepResult.WorkflowSubStepType == WorkflowSubStepType.EntraPushAuthenticationSent);
                var authentiationMethods = await _authenticationUserService.GetAvailableAuthenticationMethodsForUserAsync(sessionWorkflowStep.AuthenticationUser);
                // The Entra checks below need the user's EntraMicrosoftAuthenticator method.
                // FirstOrDefault takes the first such method in the list returned by the user
                // service, or null.
                var selectedMethod = authentiationMethods.FirstOrDefault(x => x.ServiceProviderType is ServiceProviderType.EntraMicrosoftAuthenticator);

                var pushAuthenticationResult = (EntraPushAuthenticationResult?)pushAuthenticationSentResult?.Result;
                // The stored Result is replaced by a new object deserialized as JSON from its
                // ToString() text. Afterwards only that object's
                // EntraPushAuthenticationResultToken is read, and the object itself is echoed back
                // in the EntraPushAuthenticationSent sub-step.
                pushAuthenticationResult = JsonSerializer.Deserialize<EntraPushAuthenticationResult>(((dynamic)pushAuthenticationResult).ToString());
                // response is the push state the agent reports. Approved and Waiting are confirmed
                // with Entra before any result is returned; Denied is taken as reported.
                switch (response)
                {
                    case PushAuthenticationResponse.Approved:
                        // The agent's approval is checked again with Entra. While Entra reports
                        // Waiting and not Approved, the check repeats with a delay that grows by
                        // 100 ms per attempt: 100 ms before the second check, 200 ms before the
                        // third and 300 ms before the fourth, so three retries add 600 ms.
                        var approvalCheckAttemptCount = 0;
                        var verifiedPushAuthenticationResult = await _entraService.CheckPushAuthenticationResultAsync(selectedMethod, pushAuthenticationResult.EntraPushAuthenticationResultToken, CancellationToken.None);
                        while (verifiedPushAuthenticationResult is {Approved: false, Waiting: true})
                        {
                            approvalCheckAttemptCount++;
                            await Task.Delay(approvalCheckAttemptCount * 100);
                            verifiedPushAuthenticationResult = await _entraService.CheckPushAuthenticationResultAsync(selectedMethod, pushAuthenticationResult.EntraPushAuthenticationResultToken, CancellationToken.None);
                        }

                        // This pattern also matches a null result. So a check that returns
                        // nothing, or one that ends without approval, is reported to the agent as
                        // Denied, even though the agent sent Approved.
                        if (verifiedPushAuthenticationResult is not {Approved: true})
                        {
                            // In this branch and the two below, HandleStepCompletion runs before
                            // the instruction is returned. MoveToNext is not called, so the
                            // instruction keeps the current step number.
                            await _workflowStepHandlerDispatcherService.HandleStepCompletion(sessionWorkflowStep);
                            return new AgentInstruction
                            {
                                AgentInstructionType = AgentInstructionType.Authenticate,
                                AgentInstructionId = -1,
                                AuthenticationSessionId = sessionWorkflowStep.AuthenticationSessionId,
                                WorkflowStepParameters = new Dictionary<string, object>(),
                                Steps = new List<Step>
                                {
                                    new Step()
                                    {
                                        StepNumber = sessionWorkflowStep.Position + 1,
                                        StepType = StepType.Authentication,
                                        SubSteps = new List<SubStep>()
                                        {
                                            new SubStep
                                            {
                                                // The reply echoes the sent-push result first and
                                                // then the outcome, a one-item Tuple holding the
                                                // PushAuthenticationResponse, so the outcome travels
                                                // with the push it belongs to.
                                                Label = "EntraPushAuthenticationSent",
                                                WorkflowSubStepType = WorkflowSubStepType.EntraPushAuthenticationSent,
                                                Result = pushAuthenticationResult
                                            },
                                            new SubStep
                                            {
                                                Label = "EntraPushAuthenticationResult",
                                                WorkflowSubStepType = WorkflowSubStepType.EntraPushAuthenticationResult,
                                                Result = new Tuple<PushAuthenticationResponse>(PushAuthenticationResponse.Denied)
                                            },
                                        },
                                    },
                                }
                            };
                        }

                        // Entra confirmed the approval, so the same two sub-steps are returned
                        // with Approved as the outcome.
                        await _workflowStepHandlerDispatcherService.HandleStepCompletion(sessionWorkflowStep);
                        return new AgentInstruction
                        {
                            AgentInstructionType = AgentInstructionType.Authenticate,
                            AgentInstructionId = -1,
                            AuthenticationSessionId = sessionWorkflowStep.AuthenticationSessionId,
                            WorkflowStepParameters = new Dictionary<string, object>(),
                            Steps = new List<Step>
                            {
                                new Step()
                                {
                                    StepNumber = sessionWorkflowStep.Position + 1,
                                    StepType = StepType.Authentication,
                                    SubSteps = new List<SubStep>()
                                    {
                                        new SubStep
                                        {
                                            Label = "EntraPushAuthenticationSent",
                                            WorkflowSubStepType = WorkflowSubStepType.EntraPushAuthenticationSent,
                                            Result = pushAuthenticationResult
                                        },
                                        new SubStep
                                        {
                                            Label = "EntraPushAuthenticationResult",
                                            WorkflowSubStepType = WorkflowSubStepType.EntraPushAuthenticationResult,
                                            Result = new Tuple<PushAuthenticationResponse>(PushAuthenticationResponse.Approved)
                                        },
                                    },
                                },
                            }
                        };
                    // A Denied report is not checked with Entra. The step completion handler runs
                    // and the reply carries Denied.
                    case PushAuthenticationResponse.Denied:
                        await _workflowStepHandlerDispatcherService.HandleStepCompletion(sessionWorkflowStep);
                        return new AgentInstruction
                        {
                            AgentInstructionType = AgentInstructionType.Authenticate,
                            AgentInstructionId = -1,
                            AuthenticationSessionId = sessionWorkflowStep.AuthenticationSessionId,
                            WorkflowStepParameters = new Dictionary<string, object>(),
                            Steps = new List<Step>
                            {
                                new Step()
                                {
                                    StepNumber = sessionWorkflowStep.Position + 1,
                                    StepType = StepType.Authentication,
                                    SubSteps = new List<SubStep>()
                                    {
                                        new SubStep
                                        {
                                            Label = "EntraPushAuthenticationSent",
                                            WorkflowSubStepType = WorkflowSubStepType.EntraPushAuthenticationSent,
                                            Result = pushAuthenticationResult
                                        },
                                        new SubStep
                                        {
                                            Label = "EntraPushAuthenticationResult",
                                            WorkflowSubStepType = WorkflowSubStepType.EntraPushAuthenticationResult,
                                            Result = new Tuple<PushAuthenticationResponse>(PushAuthenticationResponse.Denied)
                                        },
                                    },
                                },
                            }
                        };
                    case PushAuthenticationResponse.Waiting:
                        // Unlike the Approved case, the delay is taken before the counter grows.
                        // The checks therefore wait 0, 100, 200 and 300 ms, so the first check is
                        // immediate. The loop leaves only through one of its two return
                        // statements.
                        var increasingCheckAttemptCount = 0;
                        while (true)
                        {
                            await Task.Delay(increasingCheckAttemptCount * 100);
                            increasingCheckAttemptCount++;
                            
                            var entraPushAuthenticationResult = await _entraService.CheckPushAuthenticationResultAsync(selectedMethod, pushAuthenticationResult.EntraPushAuthenticationResultToken, CancellationToken.None);
                            
                            // Approved ends the wait. The reply uses the PushAuthenticationResult
                            // sub-step type and label, not the EntraPushAuthenticationResult pair
                            // of the other two cases, and it does not echo the sent result.
                            if (entraPushAuthenticationResult is {Approved: true})
                            {
                                await _workflowStepHandlerDispatcherService.HandleStepCompletion(sessionWorkflowStep);
                                return new AgentInstruction
                                {
                                    AgentInstructionType = AgentInstructionType.Authenticate,
                                    AgentInstructionId = -1,
                                    AuthenticationSessionId = sessionWorkflowStep.AuthenticationSessionId,
                                    WorkflowStepParameters = new Dictionary<string, object>(),
                                    Steps = new List<Step>
                                    {
                                        new Step()
                                        {
                                            StepNumber = sessionWorkflowStep.Position + 1,
                                            StepType = StepType.Authentication,
                                            SubSteps = new List<SubStep>()
                                            {
                                                new SubStep
                                                {
                                                    Label = "PushAuthenticationResult",
                                                    WorkflowSubStepType = WorkflowSubStepType.PushAuthenticationResult,
                                                    Result = new Tuple<PushAuthenticationResponse>(PushAuthenticationResponse.Approved)
                                                },
                                            },
                                        },
                                    }
                                };
                            }
                            else if (entraPushAuthenticationResult is {Approved: false, Waiting: false})
                            {
                                // Reached when Entra reports neither approved nor waiting. A null
                                // check result matches neither pattern, so in that case the loop
                                // polls again.
                                await _workflowStepHandlerDispatcherService.HandleStepCompletion(sessionWorkflowStep);
                                return new AgentInstruction
                                {
                                    AgentInstructionType = AgentInstructionType.Authenticate,
                                    AgentInstructionId = -1,
                                    AuthenticationSessionId = sessionWorkflowStep.AuthenticationSessionId,
                                    WorkflowStepParameters = new Dictionary<string, object>(),
                                    Steps = new List<Step>
                                    {
                                        new Step()
                                        {
                                            StepNumber = sessionWorkflowStep.Position + 1,
                                            StepType = StepType.Authentication,
                                            SubSteps = new List<SubStep>()
                                            {
                                                new SubStep
                                                {
                                                    Label = "PushAuthenticationResult",
                                                    WorkflowSubStepType = WorkflowSubStepType.PushAuthenticationResult,
                                                    Result = new Tuple<PushAuthenticationResponse>(PushAuthenticationResponse.Denied)
                                                },
                                            },
                                        },
                                    }
                                };
                            }
                        }
                    // Any other PushAuthenticationResponse value throws
                    // ArgumentOutOfRangeException.
                    default:
                        throw new ArgumentOutOfRangeException(nameof(responseType), responseType, null);
                }
            }
            else if (responseType == WorkflowStepResponseType.LocalDeviceFingerprintOTP || responseType == WorkflowStepResponseType.LocalDeviceFingerprintMSCHAPv2)
            {
                // Both fingerprint response types enter this branch, but only
                // LocalDeviceFingerprintOTP is checked. LocalDeviceFingerprintMSCHAPv2 reaches the
                // ArgumentException in the else part.
                var authenticationUser = processWorkflowStepResponseRequest.SessionWorkflowStep.AuthenticationUser;

                Tuple<DeviceFingerprintToken, int>? deviceFingerprintTokenAndPosition = null;
                if (responseType == WorkflowStepResponseType.LocalDeviceFingerprintOTP)
                {
                    // The response is read as serial and code joined by an underscore. For
                    // "DF100_492817" the serial is "DF100" and the code is "492817". Text with no
                    // underscore makes split[1] throw IndexOutOfRangeException, and a serial that
                    // contains an underscore is cut at it.
                    var split = ((string)response).Split("_");
                    var tokenAndPosition = await _deviceFingerprintTokenRepository.GetDeviceFingerprintTokenByIdentitySouceIdAndUserUuidAndSerialNumber(authenticationUser.IdentitySourceId, authenticationUser.Uuid, split[0]);
                    // With no token for that serial, or a code that fails verification,
                    // deviceFingerprintTokenAndPosition stays null and the failure reply below is
                    // returned.
                    if (tokenAndPosition != null)
                    {
                        // OtpNet checks the code against the token's secret using its default
                        // 30-second steps and 6 digits. RfcSpecifiedNetworkDelay also accepts the
                        // code of one step before or after the current one.
                        var totpInstance = new Totp(tokenAndPosition.Item1.Secret);
                        if (totpInstance.VerifyTotp(split[1], out _, VerificationWindow.RfcSpecifiedNetworkDelay))
                        {
                            deviceFingerprintTokenAndPosition = tokenAndPosition;
                        }
                    }
                    
                    if (deviceFingerprintTokenAndPosition != null)
                    {
                        // On success the session moves on. The dispatcher builds the next step's
                        // instruction, and the fingerprint result is put in front of the sub-steps
                        // of its first step. Prepend yields a new sequence, so ToList and the
                        // assignment are needed to keep the change in the instruction.
                        var nextStep = sessionWorkflowStep.MoveToNext();
                        var nextStepInstruction = await _workflowStepHandlerDispatcherService.GetAgentInstructionsForStepAsync(nextStep);
                        
                        switch (responseType)
                        {
                            case WorkflowStepResponseType.LocalDeviceFingerprintOTP:
                            {
                                // ValidatingAgentIdsPosition carries the int that the repository
                                // returned together with the token.
                                nextStepInstruction.Steps[0].SubSteps = nextStepInstruction.Steps[0].SubSteps.Prepend(new SubStep()
                                {
                                    Label = "DeviceFingerprintResult",
                                    WorkflowSubStepType = WorkflowSubStepType.DeviceFingerprintResult,
                                    Result = new TokenValidationResult()
                                    {
                                        IsValid = true,
                                        ValidatingAgentIds = null, //user session tokens have no agent constraint
                                        ValidatingAgentIdsPosition = deviceFingerprintTokenAndPosition.Item2
                                    }
                                }).ToList();
                                break;
                            }
                            default:
                                throw new ArgumentException($"The response type {processWorkflowStepResponseRequest.ResponseType} is not supported");
                        }
                        
                        return nextStepInstruction;
                    }
                }
                else
                {
                    throw new ArgumentException($"The response type {responseType} is not supported for Device Fingerprint");
                }

                var tokenPolicies = await _deviceFingerprintTokenPolicyRepository.GetTokenPoliciesByIdentitySouceIdAsync(authenticationUser.IdentitySourceId);

                // A missing token and a wrong code give the same answer: an IsValid false
                // DeviceFingerprintResult for the current step number, without MoveToNext.
                return new AgentInstruction
                {
                    AgentInstructionType = AgentInstructionType.Authenticate,
                    AgentInstructionId = -1,
                    AuthenticationSessionId = sessionWorkflowStep.AuthenticationSessionId,
                    WorkflowStepParameters = new Dictionary<string, object>(),
                    Steps = new List<Step>
                    {
                        new Step()
                        {
                            StepNumber = sessionWorkflowStep.Position + 1,
                            StepType = StepType.Authentication,
                            SubSteps = new List<SubStep>()
                            {
                                new SubStep
                                {
                                    Label = "DeviceFingerprintResult",
                                    WorkflowSubStepType = WorkflowSubStepType.DeviceFingerprintResult,
                                    Result = new TokenValidationResult()
                                    {
                                        IsValid = false,
                                        ValidatingAgentIds = null, //user session tokens have no agent constraint
                                        ValidatingAgentIdsPosition = null
                                    }
                                }
                            },
                        },
                    }
                };
            }
            else if (responseType == WorkflowStepResponseType.LocalRfidPlaintext)
            {
                var authenticationUser = processWorkflowStepResponseRequest.SessionWorkflowStep.AuthenticationUser;
                // The response is compared with each of the user's RFID tokens in repository
                // order, and the loop stops at the first match.
                var rfidTokensAndPositions = await _rfidTokenRepository.GetRfidTokensByIdentitySouceIdAndUserUuid(authenticationUser.IdentitySourceId, authenticationUser.Uuid);
                Tuple<RfidToken, int>? rfidTokenAndPosition = null;
                foreach (var tap in rfidTokensAndPositions)
                {
                    if (responseType == WorkflowStepResponseType.LocalRfidPlaintext)
                    {
                        // The agent must send the card UID as Base64 of the stored bytes, compared
                        // case-sensitively. For a Uid of bytes 04 A1 2B the expected response is
                        // "BKEr", and the hex form "04A12B" would not match.
                        if ((string)response == Convert.ToBase64String(tap.Item1.Uid))
                        {
                            rfidTokenAndPosition = tap;
                        }
                    }
                    else
                    {
                        throw new ArgumentException($"The response type {responseType} is not supported for OTP");
                    }

                    if (rfidTokenAndPosition != null)
                    {
                        break;
                    }
                }

                if (rfidTokenAndPosition != null)
                {
                    // A match advances the session the same way as the fingerprint branch, with a
                    // valid RfidResult placed before the next step's own sub-steps.
                    var nextStep = sessionWorkflowStep.MoveToNext();
                    var nextStepInstruction = await _workflowStepHandlerDispatcherService.GetAgentInstructionsForStepAsync(nextStep);

                    switch (responseType)
                    {
                        case WorkflowStepResponseType.LocalRfidPlaintext:
                        {
                            nextStepInstruction.Steps[0].SubSteps = nextStepInstruction.Steps[0].SubSteps.Prepend(new SubStep()
                            {
                                Label = "RfidResult",
                                WorkflowSubStepType = WorkflowSubStepType.RfidResult,
                                Result = new TokenValidationResult()
                                {
                                    IsValid = true,
                                    ValidatingAgentIds = null, //user tokens have no agent constraint
                                    ValidatingAgentIdsPosition = rfidTokenAndPosition.Item2
                                }
                            }).ToList();
                            break;
                        }
                        default:
                            throw new ArgumentException($"The response type {processWorkflowStepResponseRequest.ResponseType} is not supported");
                    }

                    return nextStepInstruction;
                }

                var tokenPolicies = await _rfidTokenPolicyRepository.GetTokenPoliciesByIdentitySouceIdAsync(authenticationUser.IdentitySourceId);

                // When no card matches, the reply is an IsValid false RfidResult for the current
                // step.
                return new AgentInstruction
                {
                    AgentInstructionType = AgentInstructionType.Authenticate,
                    AgentInstructionId = -1,
                    AuthenticationSessionId = sessionWorkflowStep.AuthenticationSessionId,
                    WorkflowStepParameters = new Dictionary<string, object>(),
                    Steps = new List<Step>
                    {
                        new Step()
                        {
                            StepNumber = sessionWorkflowStep.Position + 1,
                            StepType = StepType.Authentication,
                            SubSteps = new List<SubStep>()
                            {
                                new SubStep
                                {
                                    Label = "RfidResult",
                                    WorkflowSubStepType = WorkflowSubStepType.RfidResult,
                                    Result = new TokenValidationResult()
                                    {
                                        IsValid = false,
                                        ValidatingAgentIds = null, //user session tokens have no agent constraint
                                        ValidatingAgentIdsPosition = null
                                    }
                                }
                            },
                        },
                    }
                };
            }
            else if (responseType == WorkflowStepResponseType.LocalGridCardOTP || responseType == WorkflowStepResponseType.LocalGridCardPosition)
            {
                var authenticationUser = processWorkflowStepResponseRequest.SessionWorkflowStep.AuthenticationUser;
                // First() throws InvalidOperationException when the identity source has no grid
                // card token policy. The lookup then takes the user's last active assignment for
                // that first policy only.
                var tokenPolicies = await _gridCardTokenPolicyRepository.GetTokenPoliciesByIdentitySouceIdAsync(authenticationUser.IdentitySourceId);
                var tokenAssignment = await _tokenAssignmentRepository.GetLastActiveTokenAssignmentForTokenPolicyOrNullAsync(authenticationUser.Id, tokenPolicies.First().Id);
                // These options are attached on the paths that send self-activation instructions.
                // GrantedGracePeriod is 10 for a user who is not privileged and null for a
                // privileged one. PinPolicy is null when the identity source has no active PIN
                // policy.
                var tokenSelfActivationInstructions = new TokenSelfActivationOptions()
                {
                    GrantedGracePeriod = !authenticationUser.IsPrivileged ? 10 : null,
                    PinPolicy = _pinPolicyService.GetActivePinPolicyOrNullForIdentitySource(authenticationUser.IdentitySource)
                };
                
                if (responseType == WorkflowStepResponseType.LocalGridCardOTP)
                {
                    // With no active assignment, the reply is an IsValid false GridCardResult for
                    // the current step.
                    if (tokenAssignment == null)
                    {
                        return new AgentInstruction
                        {
                            AgentInstructionType = AgentInstructionType.Authenticate,
                            AgentInstructionId = -1,
                            AuthenticationSessionId = sessionWorkflowStep.AuthenticationSessionId,
                            WorkflowStepParameters = new Dictionary<string, object>(),
                            Steps = new List<Step>
                            {
                                new Step()
                                {
                                    StepNumber = sessionWorkflowStep.Position + 1,
                                    StepType = StepType.Authentication,
                                    SubSteps = new List<SubStep>()
                                    {
                                        new SubStep
                                        {
                                            Label = "GridCardResult",
                                            WorkflowSubStepType = WorkflowSubStepType.GridCardResult,
                                            Result = new TokenValidationResult()
                                            {
                                                IsValid = false,
                                                ValidatingAgentIds = null, //user session tokens have no agent constraint
                                                ValidatingAgentIdsPosition = null
                                            }
                                        }
                                    },
                                },
                            }
                        };
                    }

                    // For LocalGridCardOTP the result follows from the assignment status alone.
                    // Unassigned, Canceled and Deactivated fail. Assigned advances with
                    // self-activation instructions. Claimed asks for a card position. Validated
                    // advances with a valid result. Any other status throws
                    // ArgumentOutOfRangeException.
                    switch (tokenAssignment.TokenAssignmentStatus)
                    {
                        case TokenAssignmentStatus.Unassigned or TokenAssignmentStatus.Canceled or TokenAssignmentStatus.Deactivated:
                            return new AgentInstruction
                            {
                                AgentInstructionType = AgentInstructionType.Authenticate,
                                AgentInstructionId = -1,
                                AuthenticationSessionId = sessionWorkflowStep.AuthenticationSessionId,
                                WorkflowStepParameters = new Dictionary<string, object>(),
                                Steps = new List<Step>
                                {
                                    new Step()
                                    {
                                        StepNumber = sessionWorkflowStep.Position + 1,
                                        StepType = StepType.Authentication,
                                        SubSteps = new List<SubStep>()
                                        {
                                            new SubStep
                                            {
                                                Label = "GridCardResult",
                                                WorkflowSubStepType = WorkflowSubStepType.GridCardResult,
                                                Result = new TokenValidationResult()
                                                {
                                                    IsValid = false,
                                                    ValidatingAgentIds = null, //user session tokens have no agent constraint
                                                    ValidatingAgentIdsPosition = null
                                                }
                                            }
                                        },
                                    }
                                }
                            };
                        case TokenAssignmentStatus.Assigned:
                        {
                            // An Assigned token leads to self-activation. The session moves on,
                            // and GridCardTokenSelfActivationInstructions, carrying the options
                            // built above, is placed before the next step's first sub-steps.
                            var resultinStep = sessionWorkflowStep.MoveToNext();
                            
                            var resultingInstruction = await _workflowStepHandlerDispatcherService.GetAgentInstructionsForStepAsync(resultinStep);
                            resultingInstruction.Steps.First().SubSteps = resultingInstruction.Steps.First().SubSteps.Prepend(new SubStep
                            {
                                Label = "GridCardTokenSelfActivationInstructions",
                                WorkflowSubStepType = WorkflowSubStepType.GridCardTokenSelfActivationInstructions,
                                Result = tokenSelfActivationInstructions
                            }).ToList();
                            
                            return resultingInstruction;
                        }
                        case TokenAssignmentStatus.Claimed:
                            // The challenge position comes from a keyed hash of today's UTC date
                            // as a short date string. The hex digest is decoded, its first four
                            // bytes are read as an Int32 in machine byte order, and Mod maps that
                            // value into the token's TotalPositions. The same key, UTC date,
                            // culture date format and card give the same position, which lets the
                            // LocalGridCardPosition branch compute it again. A response sent after
                            // UTC midnight gets a different position.
                            var hashedChallengePosition = Mod(BitConverter.ToInt32(Convert.FromHexString(_keyedHashAlgorithm.HashUtf8StringToBytesAndWriteToHex(DateTime.UtcNow.ToShortDateString()))), tokenAssignment.GridCardToken.TotalPositions);
                            // hockey is the sub-step that carries the challenge position; its
                            // Result is the position number itself.
                            var hockey = new SubStep
                            {
                                Label = "GridCardTokenPositionChallengeInstructions",
                                WorkflowSubStepType = WorkflowSubStepType.GridCardTokenPositionChallengeInstructions,
                                Result = hashedChallengePosition
                            };
                            // The reply stays on the current step. It lists the position sub-step
                            // first, then a GridCardPositionResponse sub-step already filled with
                            // an IsValid false result.
                            var steps =  new List<Step>
                            {
                                new Step()
                                {
                                    StepNumber = sessionWorkflowStep.Position + 1,
                                    StepType = StepType.Authentication,
                                    SubSteps = new List<SubStep>()
                                    {
                                        hockey,
                                        new SubStep
                                        {
                                            Label = "GridCardPositionResponse",
                                            WorkflowSubStepType = WorkflowSubStepType.GridCardPositionResponse,
                                            Result = new TokenValidationResult()
                                            {
                                                IsValid = false,
                                                ValidatingAgentIds = null, //user session tokens have no agent constraint
                                                ValidatingAgentIdsPosition = null
                                            }
                                        }
                                    },
                                },
                            };
                            return new AgentInstruction
                            {
                                AgentInstructionType = AgentInstructionType.Authenticate,
                                AgentInstructionId = -1,
                                AuthenticationSessionId = sessionWorkflowStep.AuthenticationSessionId,
                                WorkflowStepParameters = new Dictionary<string, object>(),
                                Steps = steps
                            };
                        case TokenAssignmentStatus.Validated:
                            // A Validated token advances the session with a valid GridCardResult
                            // in front. Here ValidatingAgentIdsPosition is the token's
                            // TotalPositions, not a position returned by a repository as in the
                            // RFID and fingerprint branches.
                            var nextStep = sessionWorkflowStep.MoveToNext();
                            var nextStepInstruction = await _workflowStepHandlerDispatcherService.GetAgentInstructionsForStepAsync(nextStep);
                            
                            nextStepInstruction.Steps[0].SubSteps = nextStepInstruction.Steps[0].SubSteps.Prepend(new SubStep()
                            {
                                Label = "GridCardResult",
                                WorkflowSubStepType = WorkflowSubStepType.GridCardResult,
                                Result = new TokenValidationResult()
                                {
                                    IsValid = true,
                                    ValidatingAgentIds = null, //user tokens have no agent constraint
                                    ValidatingAgentIdsPosition = tokenAssignment.GridCardToken.TotalPositions
                                }
                            }).ToList();
                            
                            return nextStepInstruction;
                        // Statuses not named above throw ArgumentOutOfRangeException.
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
                else if (responseType == WorkflowStepResponseType.LocalGridCardPosition)
                {
                    //get assignemnt
                    var activeTokenAssignment = await _tokenAssignmentRepository.GetLastActiveTokenAssignmentForTokenPolicyOrNullAsync(authenticationUser.Id, tokenPolicies.First().Id);
                    // The position is computed again as in the Claimed case, so both calls must
                    // fall on the same UTC date. Because of the null-forgiving operator, a user
                    // with no active assignment gets a NullReferenceException here rather than a
                    // failure reply.
                    var challengePosition = Mod(BitConverter.ToInt32(Convert.FromHexString(_keyedHashAlgorithm.HashUtf8StringToBytesAndWriteToHex(DateTime.UtcNow.ToShortDateString()))), activeTokenAssignment!.GridCardToken.TotalPositions);
                    // ElementAt throws ArgumentOutOfRangeException when the position is negative
                    // or not below the number of Cards.
                    var requestedValue = activeTokenAssignment.GridCardToken.Cards.ElementAt(challengePosition);
                    
                    // The agent must send the keyed hash of the card value in hex, not the value
                    // itself. The string comparison is ordinal, so the hex letter case must match
                    // what HashUtf8StringToBytesAndWriteToHex produces.
                    var isCorrect = (string)response == _keyedHashAlgorithm.HashUtf8StringToBytesAndWriteToHex(requestedValue);
                    switch (isCorrect)
                    {
                        case true:
                            // A correct answer advances the session with the same self-activation
                            // instructions as an Assigned token, not with a GridCardResult.
                            var nextStep = sessionWorkflowStep.MoveToNext();
                            
                            var resultingInstruction = await _workflowStepHandlerDispatcherService.GetAgentInstructionsForStepAsync(nextStep);
                            resultingInstruction.Steps.First().SubSteps = resultingInstruction.Steps.First().SubSteps.Prepend(new SubStep
                            {
                                Label = "GridCardTokenSelfActivationInstructions",
                                WorkflowSubStepType = WorkflowSubStepType.GridCardTokenSelfActivationInstructions,
                                Result = tokenSelfActivationInstructions
                            }).ToList();
                            return resultingInstruction;
                        
                        case false:
                            // A wrong answer returns an IsValid false GridCardResult for the
                            // current step.
                            return new AgentInstruction
                            {
                                AgentInstructionType = AgentInstructionType.Authenticate,
                                AgentInstructionId = -1,
                                AuthenticationSessionId = sessionWorkflowStep.AuthenticationSessionId,
                                WorkflowStepParameters = new Dictionary<string, object>(),
                                Steps = new List<Step>
                                {
                                    new Step()
                                    {
                                        StepNumber = sessionWorkflowStep.Position + 1,
                                        StepType = StepType.Authentication,
                                        SubSteps = new List<SubStep>()
                                        {
                                            new SubStep
                                            {
                                                Label = "GridCardResult",
                                                WorkflowSubStepType = WorkflowSubStepType.GridCardResult,
                                                Result = new TokenValidationResult()
                                                {
                                                    IsValid = false,
                                                    ValidatingAgentIds = null, // user tokens have no agent constraint
                                                    ValidatingAgentIdsPosition = null
                                                }
                                            }
                                        },
                                    }
                                }
                            };
                    }
                }
                else
                {
                    throw new ArgumentException($"The response type {responseType} is not supported for Grid Card");
                }
            }
            else if (responseType == WorkflowStepResponseType.PinlessActivationAcknowledgement)
            {
                // The acknowledgement needs no check. The session moves on and the next step's
                // instruction is returned unchanged.
                var nextStep = sessionWorkflowStep.MoveToNext();
                return await _workflowStepHandlerDispatcherService.GetAgentInstructionsForStepAsync(nextStep);
            }
            else if (responseType == WorkflowStepResponseType.PinLength)
            {
                // The response must be a string; any other object fails the cast with
                // InvalidCastException. int.TryParse allows surrounding spaces and a sign, so " 6
                // " becomes 6 and "-4" becomes -4. "six", an empty string or null throws
                // ArgumentException.
                if (!int.TryParse((string)response, out var pinLength))
                {
                    throw new ArgumentException("The response must be a valid integer representing the PIN length.");
                }

                var nextStep = sessionWorkflowStep.MoveToNext();
                var nextStepInstructions = await _workflowStepHandlerDispatcherService.GetAgentInstructionsForStepAsync(nextStep);
                // The parsed length reaches the agent as a PinLength sub-step in front of the next
                // step's sub-steps.
                nextStepInstructions.Steps.First().SubSteps = nextStepInstructions.Steps.First().SubSteps.Prepend(new SubStep
                {
                    Label = "PinLength",
                    WorkflowSubStepType = WorkflowSubStepType.PinLength,
                    Result = pinLength
                }).ToList();

                return nextStepInstructions;
            }
            else if (responseType == WorkflowStepResponseType.NewPin)
            {
                var authenticationUser = sessionWorkflowStep.AuthenticationUser;
                // The assignment is found as in the grid card branch, through the first grid card
                // policy of the identity source. It must be in Assigned status, or
                // InvalidOperationException is thrown before anything is changed.
                var tokenPolicies = await _gridCardTokenPolicyRepository.GetTokenPoliciesByIdentitySouceIdAsync(authenticationUser.IdentitySourceId);
                var tokenAssignment = await _tokenAssignmentRepository.GetLastActiveTokenAssignmentForTokenPolicyOrNullAsync(authenticationUser.Id, tokenPolicies.First().Id);


                if (tokenAssignment is not { TokenAssignmentStatus: TokenAssignmentStatus.Assigned })
                {
                    throw new InvalidOperationException("Pin update requires an active token assignment in Assigned status");
                }
                
                // The sub-steps collected here are returned in this order: the vector type when
                // one was just set, then the server PIN update, then the activation result.
                var promoteInSteps = new List<SubStep>();
                // A token whose VectorType is Unset gets one set first. A token that already has a
                // vector type adds no vector sub-step.
                if (tokenAssignment.GridCardToken.VectorType == VectorType.Unset)
                {
                    var setTokenVectorResult = await _gridCardService.SetTokenVectorAsync(tokenAssignment.GridCardToken, authenticationUser);
                    promoteInSteps.Add(new SubStep
                    {
                        Label = $"GridCardTokenVectorType-{tokenAssignment.GridCardToken.VectorType.ToString()}",
                        WorkflowSubStepType = WorkflowSubStepType.GridCardTokenVectorType,
                        Result = setTokenVectorResult.VectorType
                    });
                }
                
                // The steps run in this order: promote the assignment, update the server PIN,
                // store the reversible PIN on the token, then activate the assignment. When the
                // PIN update does not report Updated, the InvalidOperationException comes after
                // the promotion has already run.
                await _tokenAssignmentRepository.PromoteTokenAssignmentAsync(tokenAssignment);

                var updatePinResult = await _authenticationEndpointsService.UpdateServerPinAsync(authenticationUser, response, false);
                if (updatePinResult.Status != RadiusServerPinUpdateResult.Updated)
                {
                    throw new InvalidOperationException("Failed to update server PIN");
                }

                // The PIN kept on the grid card token is the ReversableServerPin returned by the
                // server update, not the raw response.
                await _gridCardService.SetTokenPinAsync(tokenAssignment.GridCardToken, updatePinResult.ReversableServerPin);
                promoteInSteps.Add(new SubStep
                {
                    Label = "UpdateServerPin",
                    WorkflowSubStepType = WorkflowSubStepType.WriteUpdatedServerPin,
                    Result = updatePinResult
                });

                var tokenActivationResult = await _tokenAssignmentRepository.ActivateTokenAssignmentAsync(tokenAssignment);
                promoteInSteps.Add(new SubStep
                {
                    Label = "TokenActivationResult",
                    WorkflowSubStepType = WorkflowSubStepType.TokenActivationResult,
                    Result = tokenActivationResult
                });
                
                var nextStep = sessionWorkflowStep.MoveToNext();
                var nextAgentInstruction = await _workflowStepHandlerDispatcherService.GetAgentInstructionsForStepAsync(nextStep);
                // Concat keeps the collected sub-steps first, so the vector type, PIN update and
                // activation results come before the next step's own sub-steps.
                nextAgentInstruction.Steps.First().SubSteps = promoteInSteps.Concat(nextAgentInstruction.Steps.First().SubSteps).ToList();
                return nextAgentInstruction;
            }
            else
            {
                // Response types with no branch above fail here.
                throw new ArgumentException(message: $"ProcessWorkflowStepResponseAsync has no conditions for WorkflowStepResponseType: {responseType}");
            }
        }

        /// <summary>
        /// Lists the identity source's authentication methods that are handled locally. Grid card,
        /// local device fingerprint and local RFID methods are kept in repository order. Entra
        /// Microsoft Authenticator, one-way SMS, software OTP, voice and two-way call methods are
        /// left out. Any other ServiceProviderType throws ArgumentOutOfRangeException, so a new
        /// provider type needs a case here before a source that uses it can be listed.
        /// </summary>
        public async Task<List<AuthenticationMethodOption>> GetAvailableAuthenticationMethodsForUserAsync(AuthenticationUser authenticationUser)
        {
            //find auth methods for user and return it.
            var filteredAvailableAuthenticationMethods = new List<AuthenticationMethodOption>();
            var authenticationMethods = await _identitySourceAuthenticationMethodRepository.GetIdentitySourceAuthenticationMethodsByIdentitySourceIdAsync(authenticationUser.IdentitySourceId);
            foreach (var authenticationMethod in authenticationMethods)
            {
                switch (authenticationMethod.ServiceProviderType)
                {
                    case ServiceProviderType.EntraMicrosoftAuthenticator:
                    case ServiceProviderType.EntraOneWaySms:
                    case ServiceProviderType.EntraSoftwareOTP:
                    case ServiceProviderType.EntraVoice:
                    case ServiceProviderType.TwoWayCall:
                        continue;
                    case ServiceProviderType.GridCard:
                    case ServiceProviderType.LocalDeviceFingerprint:
                    case ServiceProviderType.LocalRfid:
                        filteredAvailableAuthenticationMethods.Add(authenticationMethod);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            
            return filteredAvailableAuthenticationMethods;
        }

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

            // A keyword repeated in AuthMethods is handled again, with another query and another
            // entry in the result.
            foreach (string authMethod in authMethods)
            {

                switch (authMethod)
                {
                    case AuthenticationMethodKeywords.Rfid:

                        List<AuthenticatorOption>? options20 = null;

                        // The specification narrows the policies by the session user name and the
                        // user's organisation, organisational unit, attributes hash, OrgId and
                        // identity source. The two filters below then decide which of the returned
                        // policies become options.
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
                            // Each matching policy yields one option, with the RFID token id as
                            // AuthenticatorId and the serial number as display name. Two policies
                            // that name the same token yield two identical options.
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
                                // With no identity-source policy and three org-wide policies,
                                // three options result. With one identity-source policy, those
                                // three are ignored and one option results.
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

                        // Same query shape as RFID, using the device fingerprint policy repository
                        // and specification.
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
                                // Falls back to policies of the same OrgId with no identity
                                // source; these options are also named "Auth Device".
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

                        // Same query shape as RFID, using the grid card policy repository and
                        // specification.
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
                            // Grid card options use GridCardTokenId as AuthenticatorId and the
                            // serial number as display name.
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
                                // Org-wide fallback for grid cards, used only when no
                                // identity-source policy produced an option.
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

        // The other ProcessWorkflowStepResponse, moved verbatim from AuthenticationWorkflowService.cs.
    public async Task<AgentInstruction> ProcessWorkflowStepResponse(
        ProcessWorkflowStepResponseRequest processWorkflowStepResponseRequest)
    {
        // The session lives only in the memory cache. A missing or null entry, including one
        // removed after grant, deny or cancel, ends the attempt with a deny instruction that has
        // no service provider type and a timeout message. Nothing is logged in that case.
        if (!_memoryCache.TryGetValue(processWorkflowStepResponseRequest.SessionId, out SessionData? sessionData) ||
            sessionData == null)
        {
            return new AgentDenyAccessInstruction(null, "Your login session has timed out");
        }

        // CurrentStep is 1-based, so step 1 reads index 0.
        int currentStepIndex = sessionData.CurrentStep - 1;
        AgentInstruction output;
        var response = processWorkflowStepResponseRequest.WorkflowStepResponse;
        var currentSessionWorkflowStep = sessionData.SessionWorkflowSteps[currentStepIndex];

        switch (response)
        {
            // Granting access ends the session. The grant instruction uses the session's
            // ServiceProviderType, and the cache entry is removed, so a later response for this
            // SessionId finds no entry and gets the timeout reply. The activity log at the end is
            // not reached from here.
            case GrantAccessResponse:
                var agentGrantAccessInstruction =
                    new AgentGrantAccessInstruction(sessionData.ServiceProviderType);
                output = agentGrantAccessInstruction;
                _memoryCache.Remove(processWorkflowStepResponseRequest.SessionId);
                break;
            // An agent deny is logged with its reason as AccessDenied, and then the session is
            // removed. The deny instruction uses the request's ServiceProviderType, not the
            // session's.
            case DenyAccessResponse denyAccessResponse:
                await _activityLogService.Log(sessionData.ServiceProviderOrgId, sessionData.DisplayName,
                    sessionData.ServiceProviderName, sessionData.IdentitySourceId, sessionData.ServiceType,
                    "Authentication stopped by external agent. " + denyAccessResponse.DenyAccessReason,
                    ErrorType.AccessDenied, ActivityType.SignIn);
                var agentDenyAccessInstruction =
                    new AgentDenyAccessInstruction(processWorkflowStepResponseRequest.ServiceProviderType,
                        denyAccessResponse.DenyAccessReason);
                output = agentDenyAccessInstruction;
                _memoryCache.Remove(processWorkflowStepResponseRequest.SessionId);
                break;
            default:
                // Set only for auth code responses. It adds the chosen code to the activity log
                // text at the end.
                string? responseAuthCodeForServer = null;

                if (response is AuthCodeResponse authCodeResponse)
                {
                    responseAuthCodeForServer = authCodeResponse.AuthCode;
                    // The chosen auth code and optional authenticator id must match one of the
                    // user's authenticators. With no match,
                    // SetNextAuthMethodOrFailAuthenticationAndReturnNextAuthMethodInstruction
                    // moves the session on with a reason, and the instruction is built for
                    // whatever method the updated session now points at.
                    var userAuthenticator = await _userLookupService.GetUserAuthenticator(sessionData.AuthenticationUser
                            .IdentitySourceId,
                        sessionData.AuthenticationUser.Uuid, authCodeResponse.AuthCode,
                        authCodeResponse.AuthenticatorId);
                    if (userAuthenticator == null)
                    {
                        var updatedSessionData =
                            await SetNextAuthMethodOrFailAuthenticationAndReturnNextAuthMethodInstruction(sessionData,
                                "No user authenticators exist for Auth Code / Authenticator ID");
                        output = await CreateAgentInstructionForCurrentStepAuthMethod(updatedSessionData);
                    }
                    else
                    {
                        // The chosen authenticator is recorded on the current step, where the PIN
                        // branch reads it as the device id. The session is then stored again.
                        currentSessionWorkflowStep.CurrentAuthenticatorId = userAuthenticator.AuthenticatorId;
                        // The expiry is absolute and is set anew on each Set. An entry stored at
                        // minute 0 expires at minute 20; storing it again at minute 15 moves the
                        // expiry to minute 35.
                        _memoryCache.Set(sessionData.SessionId, sessionData, DateTimeOffset.UtcNow.AddMinutes(20));
                        output = await CreateAgentInstructionForCurrentStepAuthMethod(sessionData);
                    }
                }
                else if (response is PinCodeResponse userNumberedPinCodeResponse)
                {
                    string device2DAuthCode = AuthCodeConstants.DeviceCode;
                    // PIN handling needs a device. Without one for DeviceCode, pinCheck stays null
                    // and ArgumentException is thrown below.
                    bool softTokenUserHasDevice = await _userLookupService.SoftTokenUserHasDevice(
                        sessionData.AuthenticationUser.IdentitySourceId, sessionData.AuthenticationUser.Uuid,
                        device2DAuthCode);
                    bool? pinCheck;
                    PinPolicy? pinPolicy = null;

                    if (softTokenUserHasDevice)
                    {
                        // The device id comes from the authenticator recorded earlier on this
                        // step. If no auth code or activation response set it, ArgumentException
                        // is thrown.
                        var deviceId = currentSessionWorkflowStep.CurrentAuthenticatorId;
                        if (deviceId == null)
                        {
                            throw new ArgumentException("Device ID not set in session!");
                        }

                        var tokenPinUpdateRequest = new TokenPinUpdateRequest()
                        {
                            UpdateType = TokenPinUpdateType.Validate,
                            EncryptedPinForUpdate = userNumberedPinCodeResponse.Pin,
                            EncryptedCurrentPin = null,
                            EncryptedNewPin = null,
                            DeviceId = deviceId,
                        };
                        var tokenPinUpdateResult = await _userTokenAssignmentService.TokenPinUpdate(
                            sessionData.AuthenticationUser.OrgId, sessionData.AuthenticationUser.IdentitySourceId,
                            sessionData.AuthenticationUser.Uuid, tokenPinUpdateRequest);
                        // pinCheck is true only for a Validate result of type Success. Any other
                        // purpose or type counts as a wrong PIN.
                        pinCheck = tokenPinUpdateResult.TokenPinUpdateResultPurpose == TokenPinUpdateResultPurpose.Validate &&
                                   tokenPinUpdateResult.TokenPinUpdateResultType == TokenPinUpdateResultType.Success;
                    }
                    else
                    {
                        pinCheck = null;
                    }

                    string responseAuthCode = null!;
                    if (pinCheck == null)
                    {
                        throw new ArgumentException("No device or PIN policy on user!");
                    }
                    else if (pinCheck == false)
                    {
                        // A wrong PIN switches the auth code to PinCode and loads the user's PIN
                        // policy through the failed-count specification; FailedValidationPinCount
                        // is passed on to the instruction. The null-forgiving operator assumes a
                        // policy exists, and UpdateAsync is then called on it.
                        responseAuthCode = AuthCodeConstants.PinCode;
                        pinPolicy = (await _asyncPinPolicyRepository.FirstOrDefaultAsync(
                            new PinPolicyWithFailedPinCountByOrgIdAndUuidAndAuthCodeSpecification(
                                sessionData.AuthenticationUser.OrgId, sessionData.AuthenticationUser.Uuid,
                                AuthCodeConstants.PinCode)))!;
                        await _asyncPinPolicyRepository.UpdateAsync(pinPolicy);
                    }
                    else if (pinCheck == true)
                    {
                        // A valid PIN keeps the user on the device auth code.
                        responseAuthCode = AuthCodeConstants.DeviceCode;
                    }

                    // The authenticator is looked up for the auth code chosen above, without an
                    // authenticator id. With none found, the session moves to the next method or
                    // fails, and the failed PIN count is still passed along.
                    var userAuthenticator = await _userLookupService.GetUserAuthenticator(sessionData.AuthenticationUser
                            .IdentitySourceId,
                        sessionData.AuthenticationUser.Uuid, responseAuthCode, null);
                    if (userAuthenticator == null)
                    {
                        var updatedSessionData =
                            await SetNextAuthMethodOrFailAuthenticationAndReturnNextAuthMethodInstruction(sessionData,
                                "No user authenticators exist for Auth Code / Authenticator ID");
                        output = await CreateAgentInstructionForCurrentStepAuthMethod(updatedSessionData, true,
                            pinPolicy?.FailedValidationPinCount);
                    }
                    else
                    {
                        currentSessionWorkflowStep.CurrentAuthenticatorId = userAuthenticator.AuthenticatorId;
                        _memoryCache.Set(sessionData.SessionId, sessionData, DateTimeOffset.UtcNow.AddMinutes(20));
                        output = await CreateAgentInstructionForCurrentStepAuthMethod(sessionData, pinCheck: pinCheck,
                            failedPinCount: pinPolicy?.FailedValidationPinCount);
                    }
                }
                else if (response is PinNumberedCodeResponse)
                {
                    // A numbered PIN code response changes nothing in the session; the current
                    // method's instruction is built again.
                    output = await CreateAgentInstructionForCurrentStepAuthMethod(sessionData);
                }
                else if (response is SoftTokenActivationResponse softTokenActivationResponse)
                {
                    // The device response is read as a JWT into DeviceResponseContents. Its
                    // activation code, PIN and device id are passed to mobile token activation.
                    var deviceResponseContents = JwtTokenHelper.Read<ApplicationCore.Models.TokenRequests.DeviceResponseContents>(
                        softTokenActivationResponse.DeviceResponseContent);
                    var tokenActivationRequest = new TokenActivationRequest
                    {
                        EncryptedActivationCode = deviceResponseContents.ActivationCode,
                        EncryptedActivationPin = deviceResponseContents.Pin,
                        DeviceId = deviceResponseContents.DeviceId,
                    };
                    var tokenActivationResult = await _userTokenAssignmentService.TokenActivationMobile(
                        sessionData.AuthenticationUser.OrgId, sessionData.AuthenticationUser.IdentitySourceId,
                        sessionData.AuthenticationUser.Uuid, tokenActivationRequest);
                    bool activationSuccess = tokenActivationResult.TokenActivationResultType ==
                                             TokenActivationResultType.Success;
                    // Only Success counts. On success, the DeviceCode authenticator for the same
                    // device id is recorded on the step, with the null-forgiving operator assuming
                    // activation made one exist, and the session is stored again.
                    if (activationSuccess)
                    {
                        var userAuthenticator = await _userLookupService.GetUserAuthenticator(
                            sessionData.AuthenticationUser
                                .IdentitySourceId,
                            sessionData.AuthenticationUser.Uuid, AuthCodeConstants.DeviceCode,
                            deviceResponseContents!.DeviceId);
                        currentSessionWorkflowStep.CurrentAuthenticatorId =
                            userAuthenticator!.AuthenticatorId;
                        _memoryCache.Set(sessionData.SessionId, sessionData, DateTimeOffset.UtcNow.AddMinutes(20));
                        output = await CreateAgentInstructionForCurrentStepAuthMethod(sessionData);
                    }
                    else
                    {
                        // A failed activation moves on with the ActivationCodeInvalid text as the
                        // reason, whatever failure type the activation returned.
                        var updatedSessionData =
                            await SetNextAuthMethodOrFailAuthenticationAndReturnNextAuthMethodInstruction(
                                sessionData, TokenActivationResultType.ActivationCodeInvalid.ToString());
                        output = await CreateAgentInstructionForCurrentStepAuthMethod(updatedSessionData);
                    }
                }
                else if (response is TryAgainResponse tryAgainResponse)
                {
                    var errorMessage = "";
                    // Two status codes get a readable message, and any other status text is shown
                    // as it is. For example "INVALID_ACTIVATION_CODE" becomes the activation-code
                    // message, while "TIMEOUT" is shown as "TIMEOUT".
                    errorMessage = tryAgainResponse.StatusText switch
                    {
                        "SOFT_TOKEN_ACTIVATION_OUT_OF_SYNC" =>
                            "Your soft token may be out of sync with the server. Please contact your organisation administrator for support.",
                        "INVALID_ACTIVATION_CODE" =>
                            "The activation has failed as the activation code is invalid. Please check your security assistant and try again.",
                        _ => tryAgainResponse.StatusText
                    };
                    // This returns at once, so the session is neither stored again nor logged
                    // below.
                    return new AgentDisplayInformationInstruction(sessionData.ServiceProviderType,
                        processWorkflowStepResponseRequest.SessionId, errorMessage, true);
                }
                else if (response is RetryAttemptResponse retryAttemptResponse)
                {   
                    // The agent's retry request moves the session to the next method or fails it,
                    // with the agent's status text as the reason.
                    var updatedSessionData =
                        await SetNextAuthMethodOrFailAuthenticationAndReturnNextAuthMethodInstruction(sessionData,
                            retryAttemptResponse.StatusText);
                    output = await CreateAgentInstructionForCurrentStepAuthMethod(updatedSessionData);
                }
                else if (response is GenerateTransactionVerificationURLResponse)
                {
                    // This response type is rejected here with InvalidOperationException.
                    throw new InvalidOperationException("Instruction for this response type not managed in this service");
                }
                else if (response is UserCancelResponse userCancelResponse)
                {
                    // A user cancel is logged and turned into a deny, like an agent deny. Unlike
                    // the agent deny, this branch still reaches the activity log below after the
                    // session is removed.
                    await _activityLogService.Log(sessionData.ServiceProviderOrgId, sessionData.DisplayName,
                    sessionData.ServiceProviderName, sessionData.IdentitySourceId, sessionData.ServiceType,
                    "Authentication cancelled by user. " + userCancelResponse.CancelAuthReason,
                    ErrorType.AccessDenied, ActivityType.SignIn);
                    var agentDenyAccessInstruction =
                        new AgentDenyAccessInstruction(processWorkflowStepResponseRequest.ServiceProviderType,
                            userCancelResponse.CancelAuthReason);
                    output = agentDenyAccessInstruction;
                    _memoryCache.Remove(processWorkflowStepResponseRequest.SessionId);
                }
                else
                {
                    // Any other response class throws ArgumentException.
                    throw new ArgumentException("Only Grant Access, Deny Access, Try Again and auth code or PIN responses are handled by this service method");
                }

                // Logging is skipped only for requests whose ServiceType is ActivateSoftToken,
                // unless the session's own ServiceType is SoftTokenSystemAuthentication. A request
                // of type ActivateSoftToken with a SoftTokenSystemAuthentication session is
                // logged; the same request with any other session type is not.
                bool logActivity = processWorkflowStepResponseRequest.ServiceType != ServiceType.ActivateSoftToken;
                if (sessionData.ServiceType == ServiceType.SoftTokenSystemAuthentication)
                {
                    logActivity = true;
                }
                if (logActivity)
                {
                    // The log line names the step's auth methods and, for an auth code response,
                    // the code chosen.
                    await _activityLogService.Log(sessionData.ServiceProviderOrgId, sessionData.DisplayName,
                        sessionData.ServiceProviderName, sessionData.IdentitySourceId, sessionData.ServiceType,
                        "Awaiting response for Authcode " + sessionData.SessionWorkflowSteps[currentStepIndex].AuthMethods +
                        (responseAuthCodeForServer == null ? "" : " responding with " + responseAuthCodeForServer),
                        ErrorType.Success, ActivityType.SignIn);
                }

                break;
        }

        return output;
    }
    }
}
