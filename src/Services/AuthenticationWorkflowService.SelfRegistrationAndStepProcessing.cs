/*
 * Handles the self-service and step-by-step parts of an authentication workflow, all keyed by a
 * session object held in the memory cache under the session id. Each public entry point first
 * loads that session and reads the current step's comma-separated auth-method list; the first
 * entry decides what the caller may do. RFID and device-fingerprint self-registration then resolve
 * a token policy (identity-source-specific first, organisation-wide second), assign the token,
 * and, when it isn't yet activated, switch the session to an activation sub-step and re-cache it
 * for 20 minutes. The private helpers reorder a step's method list and verify responses for OTP,
 * server PIN, static password and grid-card methods.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.Helpers;
using ApplicationCore.Interfaces;
using ApplicationCore.Results;
using ApplicationCore.Specifications;
using Ardalis.Specification;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using ZXing;

namespace ApplicationCore.Services
{
    public partial class AuthenticationWorkflowService : IAuthenticationWorkflowService
    {
        /// <summary>
        /// Self register a new RFID token and assign it to the authenticating user, but only if
        /// the session data has indicated that it is this user type with this token product 
        /// has been pre-registered to the current authenticating user
        /// </summary>
        public async Task<SelfRegisterRfidTokenResult> SelfRegisterRfidToken(string sessionId, int tokenProductId,
            string serialNumber, string uid, string pin, string authorisationCode)
        {
            // A missing or expired session is reported as a failed result rather than an
            // exception, unlike the Entra and reset-data methods below, which throw.
            if (!_memoryCache.TryGetValue(sessionId, out SessionData sessionData))
            {
                return new SelfRegisterRfidTokenResult
                {
                    Success = false,
                    ErrorMessage = "Registration failed. Session not found"
                };
            }

            // CurrentStep is 1-based, so step 1 reads index 0 of the session's step list.
            var currentWorkflowStep = sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1];
            // Only the first entry of the comma list counts as the active method;
            // ChangeSessionWorkflowStepAuthMethod moves a chosen code to the front. For "RFID,OTP"
            // this yields "RFID" and registration may proceed; for "OTP,RFID" it yields "OTP" and
            // is refused.
            string firstAuthMethod = currentWorkflowStep.AuthMethods.Split(',')[0];

            if (firstAuthMethod != "RFID")
            {
                return new SelfRegisterRfidTokenResult
                {
                    Success = false,
                    ErrorMessage = "Registration failed. You are not permitted to add RFID token at this stage of the workflow"
                };
            }

            // A tokenProductId of 0 is treated as no product supplied.
            if (string.IsNullOrWhiteSpace(serialNumber) || string.IsNullOrWhiteSpace(uid) || tokenProductId == 0)
            {
                return new SelfRegisterRfidTokenResult
                {
                    Success = false,
                    ErrorMessage = $"Registration failed. One or more request parameters is invalid"
                };
            }

            // Whether a code is needed depends only on the product type and serial number. The
            // supplied authorisationCode is verified only when it is needed and is otherwise
            // ignored.
            var authorisationCodeRequired = await _tokenAuthorisationService.IsAuthorisationCodeRequired(TokenProductType.RfidToken, serialNumber);

            if ((authorisationCodeRequired) && !await _tokenAuthorisationService.VerifyTokenAuthorisationCode(sessionData.AuthenticationUser.IdentitySourceId,
                sessionData.AuthenticationUser.Uuid, serialNumber, authorisationCode))
            {
                return new SelfRegisterRfidTokenResult
                {
                    Success = false,
                    ErrorMessage = "Registration failed. Authorisation code incorrect or expired"
                };
            }

            // get the rfid policy for this org id
            IReadOnlyList<RfidTokenPolicy> rfidTokenPolicies = await _asyncRfidTokenPolicyRepository.ListAsync(new RfidTokenPolicyByOrgIdSpecification(sessionData.AuthenticationUser.OrgId));

            // see if there is a specific one for the identity source, otherwise use the organisation one
            RfidTokenPolicy rfidTokenPolicy = rfidTokenPolicies.FirstOrDefault(x => x.IdentitySourceId.HasValue && x.IdentitySourceId.Value == sessionData.AuthenticationUser.IdentitySourceId);

            // Fallback: use the organisation-wide policy, meaning one for this org that has no
            // identity source set.
            if (rfidTokenPolicy == null)
            {
                rfidTokenPolicy = rfidTokenPolicies.FirstOrDefault(x => x.OrgId == sessionData.AuthenticationUser.OrgId && !x.IdentitySourceId.HasValue);
            }

            // Having no policy at all is handled the same as one that forbids self-registration.
            if (rfidTokenPolicy == null || !rfidTokenPolicy.SelfRegistrationAllowed)
            {
                return new SelfRegisterRfidTokenResult
                {
                    Success = false,
                    ErrorMessage = "Registration failed. Self-Registration of this method is now permitted by policy"
                };
            }

            // The PIN is only checked for presence here. When the policy doesn't require one, an
            // empty PIN passes through to the assignment call.
            if (rfidTokenPolicy.PinRequired && string.IsNullOrWhiteSpace(pin))
            {
                return new SelfRegisterRfidTokenResult
                {
                    Success = false,
                    ErrorMessage = "Registration failed. A PIN is required"
                };
            }

            // Assigned by exactly one of the two branches below, which differ in whether the
            // product id and uid are passed and in the final flag.
            TokenAssignment tokenAssignment;

            // When a code was verified, the token is registered with the product id and uid, and
            // the final argument is true.
            if (authorisationCodeRequired)
            {
                // authorisation code has been used so lets use it to sign related data
                tokenAssignment = await _userTokenAssignmentService.RegisterRfidTokenNoPermissionsCheck(sessionData.AuthenticationUser.OrgId, sessionData.AuthenticationUser.IdentitySourceId,
                    sessionData.AuthenticationUser.Uuid, tokenProductId, serialNumber, uid, pin, true);

                // The authorisation code is removed after a successful registration, so the same
                // code can't be verified again for this user and serial.
                await _tokenAuthorisationService.RemoveTokenAuthorisationCode(sessionData.AuthenticationUser.IdentitySourceId, sessionData.AuthenticationUser.Uuid, serialNumber);
            }
            else
            {
                // just assign the token no authorisation code used to sign data
                tokenAssignment = await _userTokenAssignmentService.AssignRfidTokenNoPermissionsCheck(sessionData.AuthenticationUser.OrgId, sessionData.AuthenticationUser.IdentitySourceId,
                    sessionData.AuthenticationUser.Uuid, serialNumber, pin, !rfidTokenPolicy.ActivationRequired);
            }

            // Only an unactivated token changes the session. The session records the pending
            // assignment id and the Activation sub-step, and is re-stored with a fresh 20-minute
            // absolute expiry.
            if (!tokenAssignment.Activated)
            {
                sessionData.CurrentStepAssignmentId = tokenAssignment.TokenAssignmentId;
                sessionData.WorkflowSubStepType = WorkflowSubStepType.Activation;
                _memoryCache.Set(sessionData.SessionId, sessionData, DateTimeOffset.UtcNow.AddMinutes(20));
            }

            object activationResult = null;

            // The activation options are fetched after the session is saved, so the session
            // already points at the pending assignment when the caller is prompted. An already
            // activated token leaves activationResult null.
            if (!tokenAssignment.Activated)
            {
                activationResult = await _tokenActivationService.ProcessTokenSelfRegistration(sessionData.AuthenticationUser, tokenAssignment);
            }
            

            // The cast throws InvalidCastException if the activation service returns any other
            // type. A null result stays null.
            return new SelfRegisterRfidTokenResult
            {
                Success = true,
                ActivationRequired = !tokenAssignment.Activated,
                ErrorMessage = null,
                ActivationOptionsResult = activationResult != null ? (TokenSelfRegistrationActivationOptionsResult)activationResult : null
            };
        }
        /// <summary>
        ///  Self register a new Device Fingerprint token and assign it to the authenticating user, but only if
        /// the session data has indicated that it is this user type with this token product 
        /// has been pre-registered to the current authenticating user
        /// </summary>
        public async Task<SelfRegisterRfidTokenResult> SelfRegisterDeviceFingerprintToken(string sessionId,
            string serialNumber, byte[] secretData, string pin, string authorisationCode)
        {
            // The same session lookup and 1-based step indexing as RFID registration, except the
            // active method must be "DFP".
            if (!_memoryCache.TryGetValue(sessionId, out SessionData sessionData))
            {
                return new SelfRegisterRfidTokenResult
                {
                    Success = false,
                    ErrorMessage = "Registration failed. Session not found"
                };
            }

            var currentWorkflowStep = sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1];
            string firstAuthMethod = currentWorkflowStep.AuthMethods.Split(',')[0];

            if (firstAuthMethod != "DFP")
            {
                return new SelfRegisterRfidTokenResult
                {
                    Success = false,
                    ErrorMessage = "Registration failed. You are not permitted to add DFP token at this stage of the workflow"
                };
            }

            // No parameter check comes before this call, so a blank serial number reaches
            // IsAuthorisationCodeRequired.
            var authorisationCodeRequired = await _tokenAuthorisationService.IsAuthorisationCodeRequired(TokenProductType.DeviceFingerprintToken, serialNumber);

            // Missing parameters are only reported when a code was required and failed
            // verification. A blank serial or null secretData then gives the invalid-parameters
            // message instead of the code message.
            if (authorisationCodeRequired && !await _tokenAuthorisationService.VerifyTokenAuthorisationCode(sessionData.AuthenticationUser.IdentitySourceId,
                sessionData.AuthenticationUser.Uuid, serialNumber, authorisationCode))
            {
                if (string.IsNullOrWhiteSpace(serialNumber)
                    || secretData == null)
                {
                    return new SelfRegisterRfidTokenResult
                    {
                        Success = false,
                        ErrorMessage = $"Registration failed. One or more request parameters is invalid"
                    };
                }

                return new SelfRegisterRfidTokenResult
                {
                    Success = false,
                    ErrorMessage = "Registration failed. Authorisation code incorrect or expired"
                };
            }

            // get the DFP policy for this org id
            IReadOnlyList<DeviceFingerprintTokenPolicy> dfpTokenPolicies = await _asyncDeviceFingerprintTokenPolicyRepository.ListAsync(new DeviceFingerprintTokenPolicyByOrgIdSpecification(sessionData.AuthenticationUser.OrgId));

            // see if there is a specific one for the identity source, otherwise use the organisation one
            var dfpTokenPolicy = dfpTokenPolicies.FirstOrDefault(x => x.IdentitySourceId.HasValue && x.IdentitySourceId.Value == sessionData.AuthenticationUser.IdentitySourceId);

            // Policy resolution mirrors the RFID path: the identity-source policy first, then the
            // org-wide one with no identity source.
            if (dfpTokenPolicy == null)
            {
                dfpTokenPolicy = dfpTokenPolicies.FirstOrDefault(x => x.OrgId == sessionData.AuthenticationUser.OrgId && !x.IdentitySourceId.HasValue);
            }

            if (dfpTokenPolicy == null || !dfpTokenPolicy.SelfRegistrationAllowed)
            {
                return new SelfRegisterRfidTokenResult
                {
                    Success = false,
                    ErrorMessage = "Registration failed. Self-Registration of this method is now permitted by policy"
                };
            }

            // If the policy requires a PIN, an empty or whitespace PIN is rejected before any
            // token is created.
            if (dfpTokenPolicy.PinRequired && string.IsNullOrWhiteSpace(pin))
            {
                return new SelfRegisterRfidTokenResult
                {
                    Success = false,
                    ErrorMessage = "Registration failed. A PIN is required"
                };
            }

            TokenAssignment tokenAssignment;

            // The branch depends on whether secretData is present, not on
            // authorisationCodeRequired. With secret data the token is registered, otherwise it is
            // only assigned.
            if (secretData != null)
            {
                using (RSA rsa = RSA.Create())
                {
                    // The private key comes from the system key pair of type DeviceFingerprint.
                    // The client encrypts the secret with the matching public key.
                    SystemKeyPair systemKeyPair = await _asyncSystemKeyPairRepository.FirstAsync(new SystemKeyPairByTypeSpecification(SystemKeyPairType.DeviceFingerprint));
                    // ImportRSAPrivateKey expects PKCS#1 RSAPrivateKey bytes; the discarded out
                    // value is the number of bytes read.
                    rsa.ImportRSAPrivateKey(systemKeyPair.PrivateKey, out _);

                    // decrypt the client secret (sent using the public key)
                    // authorisation code has been used so lets use it to sign related data
                    tokenAssignment = await _userTokenAssignmentService.RegisterDeviceFingerprintTokenNoPermissionsCheck(sessionData.AuthenticationUser.OrgId, sessionData.AuthenticationUser.IdentitySourceId,
                        sessionData.AuthenticationUser.Uuid, serialNumber, rsa.Decrypt(secretData, RSAEncryptionPadding.OaepSHA256), pin, true);

                    // The code is removed whenever secret data was supplied, including when no
                    // code was required for this serial.
                    await _tokenAuthorisationService.RemoveTokenAuthorisationCode(sessionData.AuthenticationUser.IdentitySourceId, sessionData.AuthenticationUser.Uuid, serialNumber);
                }
            }
            else
            {
                
                // just assign the token no authorisation code used to sign data
                tokenAssignment = await _userTokenAssignmentService.AssignDeviceFingerprintTokenNoPermissionsCheck(sessionData.AuthenticationUser.OrgId, sessionData.AuthenticationUser.IdentitySourceId,
                    sessionData.AuthenticationUser.Uuid, serialNumber, pin, false);
            }

            // Same activation hand-off as RFID. The session is re-cached for 20 minutes with the
            // new assignment id and the Activation sub-step before the activation options are
            // produced.
            if (!tokenAssignment.Activated)
            {
                sessionData.CurrentStepAssignmentId = tokenAssignment.TokenAssignmentId;
                sessionData.WorkflowSubStepType = WorkflowSubStepType.Activation;
                _memoryCache.Set(sessionData.SessionId, sessionData, DateTimeOffset.UtcNow.AddMinutes(20));
            }

            object activationResult = null;

            if (!tokenAssignment.Activated)
            {
                activationResult = await _tokenActivationService.ProcessTokenSelfRegistration(sessionData.AuthenticationUser, tokenAssignment);
            }
        

            return new SelfRegisterRfidTokenResult
            {
                Success = true,
                ActivationRequired = !tokenAssignment.Activated,
                ErrorMessage = null,
                ActivationOptionsResult = activationResult != null ? (TokenSelfRegistrationActivationOptionsResult)activationResult : null
            };
        }

        /// <summary>
        /// Returns data signed with the device-fingerprint private key: the serial number, an
        /// expiry in UTC ticks, and an RSA-PSS/SHA-256 signature over their concatenation. Failures
        /// throw ArgumentException rather than returning a result.
        /// </summary>
        public async Task<object> GetDeviceFingerprintResetRequestData(string sessionId,
           string serialNumber, string code)
        {
            if (!_memoryCache.TryGetValue(sessionId, out SessionData sessionData))
            {
                throw new ArgumentException("Session not found");
            }

            // The code is verified here but not removed, unlike in the registration paths, so it
            // stays valid until it expires.
            if (!await _tokenAuthorisationService.VerifyTokenAuthorisationCode(sessionData.AuthenticationUser.IdentitySourceId,
                sessionData.AuthenticationUser.Uuid, serialNumber, code))
            {
                throw new ArgumentException("Authorisation Code not correct or has expired");
            }

            using (RSA rsa = RSA.Create())
            {
                SystemKeyPair systemKeyPair = await _asyncSystemKeyPairRepository.FirstAsync(new SystemKeyPairByTypeSpecification(SystemKeyPairType.DeviceFingerprint));
                // The same key pair as the one used to decrypt device-fingerprint secrets during
                // registration.
                rsa.ImportRSAPrivateKey(systemKeyPair.PrivateKey, out _);

                // sign the serial number together with an expiry time
                var validUntil = DateTime.UtcNow.AddMinutes(1);

                // The signed bytes are the UTF-8 of serialNumber followed directly by the ticks
                // string, with no separator. For serial "SN1" and ticks "1000", the signed text is
                // "SN11000". A verifier must rebuild it the same way and reject it after
                // ValidUntil, which is one minute ahead.
                return new
                {
                    SerialNumber = serialNumber,
                    ValidUntil = validUntil.Ticks.ToString(),
                    Signature = rsa.SignData(Encoding.UTF8.GetBytes(serialNumber + validUntil.Ticks.ToString()), HashAlgorithmName.SHA256, RSASignaturePadding.Pss)
                };
            }
        }

        /// <summary>
        /// Starts the Entra-backed method named first in the current step's list and returns
        /// whether the challenge went out. The session id returned by the Entra call is kept in
        /// WorkflowSubStepData for the later verification step.
        /// </summary>
        public async Task<StartEntraAuthenticationWorkflowStepResult> StartEntraAuthenticationWorkflowStep(string sessionId)
        {
            if (!_memoryCache.TryGetValue(sessionId, out SessionData sessionData))
            {
                throw new ArgumentException("Session not found");
            }

            var currentWorkflowStep = sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1];
            string firstAuthMethod = currentWorkflowStep.AuthMethods.Split(',')[0];

            switch (firstAuthMethod)
            {
                // A push with number matching. Entropy is the number the user must match on their
                // device and is returned to the caller.
                case "EPUSHNM":

                    // temp solution to get the org id from the identity source
                    AzureAdIdentitySource identitySource = await _asyncAzureAdIdentitySourceRepository.GetByIdAsync(sessionData.AuthenticationUser.IdentitySourceId);

                    EntraStartPushAuthenticationResult pushResult = await _azureAuthenticationService.SendPushAndGetNumberToMatch(identitySource, sessionData.AuthenticationUser.Upn);

                    if (pushResult.PushRequestSent)
                    {
                        // The session id is stored only when the push was sent. Because this
                        // method doesn't call Set, the cache entry's expiry is not renewed here.
                        sessionData.WorkflowSubStepData = pushResult.SessionId;
                    }

                    return new StartEntraAuthenticationWorkflowStepResult
                    {
                        Started = pushResult.PushRequestSent,
                        Entropy = pushResult.Entropy,
                        ErrorMessage = pushResult.ErrorMessage
                    };

                // One-way SMS. No entropy applies, so Entropy is left unset in the result.
                case "ESMS":

                    // temp solution to get the org id from the identity source
                    AzureAdIdentitySource smsIdentitySource = await _asyncAzureAdIdentitySourceRepository.GetByIdAsync(sessionData.AuthenticationUser.IdentitySourceId);

                    EntraSendOneWaySmsResult smsResult = await _azureAuthenticationService.SendOneWaySMS(smsIdentitySource, sessionData.AuthenticationUser.Upn);

                    if (smsResult.SmsSent)
                    {
                        sessionData.WorkflowSubStepData = smsResult.SessionId;
                    }

                    return new StartEntraAuthenticationWorkflowStepResult
                    {
                        Started = smsResult.SmsSent,
                        ErrorMessage = smsResult.ErrorMessage
                    };


                // A voice OTP, always requested for the mobile phone type.
                case "EVOICEOTP":

                    // temp solution to get the org id from the identity source
                    AzureAdIdentitySource voiceIdentitySource = await _asyncAzureAdIdentitySourceRepository.GetByIdAsync(sessionData.AuthenticationUser.IdentitySourceId);

                    EntraSendOtpViaVoiceResult voiceResult = await _azureAuthenticationService.SendOtpViaVoice(voiceIdentitySource, sessionData.AuthenticationUser.Upn, EntraPhoneType.Mobile);

                    if (voiceResult.OtpSent)
                    {
                        sessionData.WorkflowSubStepData = voiceResult.SessionId;
                    }

                    return new StartEntraAuthenticationWorkflowStepResult
                    {
                        Started = voiceResult.OtpSent,
                        ErrorMessage = voiceResult.ErrorMessage
                    };


                // Any other first method, including non-Entra ones such as "RFID", is refused with
                // an exception.
                default:
                    throw new ArgumentException($"You are not permitted to add start Entra authentication token at this stage of the workflow");
            }
        }


        /// <summary>
        /// True when the organisation already has a token with this serial number, checked with a
        /// single existence query.
        /// </summary>
        private async Task<bool> DoesTokenExist(int orgId, string serialNumber)
        {
            return await _asyncTokenRepository.AnyAsync(new TokenByOrgIdAndSerialNumberSpecification(orgId, serialNumber));
        }

        /// <summary>
        /// Moves newAuthCode to the front of the current step's method list, keeping the order of
        /// the others and dropping any duplicate of it. For "OTP,RFID,DFP" with "RFID", the result
        /// is "RFID,OTP,DFP". A code not yet listed is simply prepended: "X,OTP,RFID,DFP". Returns
        /// the changed step after re-caching the session for 20 minutes.
        /// </summary>
        private SessionWorkflowStep ChangeSessionWorkflowStepAuthMethod(string sessionId, string newAuthCode)
        {
            if (!_memoryCache.TryGetValue(sessionId, out SessionData sessionData))
            {
                throw new ArgumentException("Session not found");
            }

            var currentWorkflowStep = sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1];

            // put the new code at the beginning
            string newAuthCodes = newAuthCode;

            // append the other codes
            foreach (var authCode in currentWorkflowStep.AuthMethods.Split(","))
            {
                // Skipping the match keeps newAuthCode from appearing twice. The comparison is
                // exact and case-sensitive, so "rfid" would not match "RFID".
                if (authCode == newAuthCode)
                {
                    continue;
                }

                // An empty AuthMethods splits into one empty entry, so the result gets a trailing
                // comma, such as "X,".
                newAuthCodes += $",{authCode}";
            }

            currentWorkflowStep.AuthMethods = newAuthCodes;

            // The session is re-stored so the reordered list becomes what the first-method checks
            // read, and its 20-minute expiry restarts.
            _memoryCache.Set(sessionData.SessionId, sessionData, DateTimeOffset.UtcNow.AddMinutes(20));

            return currentWorkflowStep;
        }

        /// <summary>
        /// The same reordering as ChangeSessionWorkflowStepAuthMethod, but returns the whole
        /// session instead of just the current step.
        /// </summary>
        private SessionData ChangeSessionWorkflowStepAuthMethodAndGetSessionData(string sessionId, string newAuthCode)
        {
            if (!_memoryCache.TryGetValue(sessionId, out SessionData sessionData))
            {
                throw new ArgumentException("Session not found");
            }

            var currentWorkflowStep = sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1];

            // put the new code at the beginning
            string newAuthCodes = newAuthCode;

            // append the other codes
            foreach (var authCode in currentWorkflowStep.AuthMethods.Split(","))
            {
                if (authCode == newAuthCode)
                {
                    continue;
                }

                newAuthCodes += $",{authCode}";
            }

            currentWorkflowStep.AuthMethods = newAuthCodes;

            _memoryCache.Set(sessionData.SessionId, sessionData, DateTimeOffset.UtcNow.AddMinutes(20));

            return sessionData;
        }
        /// <summary>
        /// Checks the response against each of the user's OATH OTP tokens in turn and succeeds on
        /// the first one that verifies. The token list is fetched by identity source and user uuid.
        /// </summary>
        private async Task<bool> ProcessOtp(string username, AuthenticationUser authenticationUser, WorkflowStepResponseType responseType,
            object response)
        {
            // get all OTP tokens on this identity source and user
            var oathOtpTokens = await _oathTokenRepository.GetOathOtpTokensByIdentitySouceIdAndUserUuid(authenticationUser.IdentitySourceId, authenticationUser.Uuid);

            // Stays null until a token verifies. With an empty token list the method returns false
            // and never looks at responseType.
            OathOtpToken oathOtpTokenForVerification = null;

            // With OTP. Work out which token we are using to authenticate with
            foreach (var token in oathOtpTokens)
            {
                switch (responseType)
                {
                    case WorkflowStepResponseType.Plaintext:

                        // For plaintext the response must be a string, and only the verified flag
                        // of the returned tuple is used.
                        var (otpVerified, _) = await _oathTokenOtpVerificationService.VerifyOtp(token, (OathOtpTokenProduct)token.TokenProduct, (string)response);

                        if (otpVerified)
                        {
                            oathOtpTokenForVerification = token;
                        }

                        break;

                    case WorkflowStepResponseType.Mschapv2:

                        // For MS-CHAPv2 the response must be an Mschapv2WorkflowStepResponse. The
                        // username is passed because the challenge-response is tied to it.
                        if (await _oathTokenOtpVerificationService.VerifyOtp(token, (OathOtpTokenProduct)token.TokenProduct, (Mschapv2WorkflowStepResponse)response, username))
                        {
                            oathOtpTokenForVerification = token;
                        }

                        break;

                    default:
                        // An unsupported type throws on the first token examined, so it only
                        // surfaces when at least one token exists.
                        throw new ArgumentException($"The response type {responseType} is not supported for OTP");
                }

                // Stops at the first match, so later tokens are never verified once one succeeds.
                if (oathOtpTokenForVerification != null)
                {
                    break;
                }
            }

            return oathOtpTokenForVerification != null;
        }

        /// <summary>
        /// Verifies a response against the PIN stored on the token assignment, using a plaintext
        /// comparison or MS-CHAPv2 challenge-response. A null stored PIN throws before the response
        /// type is looked at.
        /// </summary>
        private async Task<bool> ProcessServerPin(string username, AuthenticationUser authenticationUser, WorkflowStepResponseType responseType,
           object response, TokenAssignment tokenAssignment)
        {
            if (tokenAssignment.Pin == null)
            {
                throw new ArgumentException("A Server PIN has not been set for this token");
            }

            switch (responseType)
            {
                case WorkflowStepResponseType.Plaintext:

                    string plaintextResponse = (string)response;

                    // The UTF-16 bytes of both strings are compared in fixed time. FixedTimeEquals
                    // returns false when the lengths differ, so "123" never matches "1234", and a
                    // null response is rejected before the comparison.
                    return plaintextResponse != null && CryptographicOperations.FixedTimeEquals(
                        MemoryMarshal.AsBytes(plaintextResponse.AsSpan()),
                        MemoryMarshal.AsBytes(tokenAssignment.Pin.AsSpan()));

                case WorkflowStepResponseType.Mschapv2:

                    var mschapV2Response = (Mschapv2WorkflowStepResponse)response;

                    // The stored PIN acts as the MS-CHAPv2 password for this username.
                    return Mschapv2Verifier.VerifyChallengeResponse(username, tokenAssignment.Pin, mschapV2Response.Challenge, mschapV2Response.Response);

                default:
                    throw new ArgumentException($"The response type {responseType} is not supported for OTP");
            }
        }

        /// <summary>
        /// Maps a workflow sub-step to the prompt shown to the user. Null means there is no
        /// sub-step and yields null. Any value not listed in the switch throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private string GetWorkflowSubStepPrompt(WorkflowSubStepType? workflowSubStepType)
        {
            if (!workflowSubStepType.HasValue)
            {
                return null;
            }

            if (workflowSubStepType.HasValue)
            {
                switch (workflowSubStepType)
                {
                    case WorkflowSubStepType.AuthenticatorPin:
                        return "Please enter your PIN";

                    case WorkflowSubStepType.AuthenticatorPinChange:
                        return "Please enter a new PIN";

                    case WorkflowSubStepType.Activation:
                        return "Please enter the activation code for this token";
                }
            }

            throw new ArgumentOutOfRangeException(nameof(workflowSubStepType));
        }

        /// <summary>
        /// Only users from the Local identity source with a plaintext response are validated, by
        /// UPN and password. Every other combination throws instead of returning false.
        /// </summary>
        private async Task<bool> ProcessStaticPass(string username, AuthenticationUser authenticationUser, WorkflowStepResponseType responseType,
           object response)
        {
            bool result = false;

            if (authenticationUser.IdentitySourceType == IdentitySourceType.Local)
            {
                if (responseType == WorkflowStepResponseType.Plaintext)
                {
                    result = await _userAuthenticationService.ValidateUserPassword(authenticationUser.Upn,
                        (string)response);
                }
                else
                {
                    throw new ArgumentException($"The response type {responseType} is supported when using a static password authentication method for this directory");
                }
            }
            else
            {
                throw new ArgumentException("Static Password is not supported by the user directory");
            }

            return result;
        }

        /// <summary>
        /// Finds the grid card to check: the token with tokenId, or the user's first grid-card
        /// entry when tokenId is null. It verifies the response cells against the given challenge
        /// points and returns the result with the entry's second element.
        /// </summary>
        private async Task<(bool, int?)> ProcessGridCardResponse(AuthenticationUser authenticationUser, List<Tuple<byte, byte>> challengePoints, WorkflowStepResponseType responseType,
            object response, int? tokenId)
        {
            if (responseType == WorkflowStepResponseType.Plaintext)
            {
                string responseCellValues = (string)response;

                // First throws InvalidOperationException when the user has no grid cards or none
                // match tokenId.
                var gridCardTokenEntry = (await _gridCardTokenRepository.GetGridCardTokensByIdentitySouceIdAndUserUuid(authenticationUser.IdentitySourceId, authenticationUser.Uuid)).First(x => !tokenId.HasValue || x.Item1.TokenId == tokenId);

                return (gridCardTokenEntry.Item1.VerifyResponseToChallenge(challengePoints, responseCellValues), gridCardTokenEntry.Item2);
            }

            throw new ArgumentException($"The response type {responseType} is not supported for Grid Card Challenge Response");
        }

        /// <summary>
        /// Verifies a free-navigation grid-card passcode. The effective policy supplies the
        /// required passcode length and whether navigation may wrap. Returns the result with the
        /// matched entry's second element, or (false, null) when the check fails early.
        /// </summary>
        private async Task<(bool, int?)> ProcessGridCardFreeNavigation(AuthenticationUser authenticationUser, WorkflowStepResponseType responseType, object response,
            int? tokenId)
        {
            IReadOnlyList<GridCardTokenPolicy> policies = await _asyncGridCardTokenPolicyRepository.ListAsync(new GridCardTokenPolicyByOrgIdSpecification(authenticationUser.OrgId));

            // see if there is a specific one for the identity source, otherwise use the organisation one
            GridCardTokenPolicy gridCardTokenPolicy = policies.FirstOrDefault(x => x.IdentitySourceId.HasValue && x.IdentitySourceId.Value == authenticationUser.IdentitySourceId);

            // Fallback to the org-wide policy with no identity source, as in the self-registration
            // paths.
            if (gridCardTokenPolicy == null)
            {
                gridCardTokenPolicy = policies.FirstOrDefault(x => x.OrgId == authenticationUser.OrgId && !x.IdentitySourceId.HasValue);
            }

            if (responseType == WorkflowStepResponseType.Plaintext)
            {
                string code = (string)response;

                // A missing policy or a code of the wrong length fails without loading any tokens.
                // With a PasscodeLength of 6, the code "12345" returns (false, null).
                if (gridCardTokenPolicy == null || code.Length != gridCardTokenPolicy.PasscodeLength)
                {
                    return (false, null);
                }

                // Token selection matches ProcessGridCardResponse: the matching tokenId or else
                // the first entry. First throws if there is none.
                var gridCardTokenEntry = (await _gridCardTokenRepository.GetGridCardTokensByIdentitySouceIdAndUserUuid(authenticationUser.IdentitySourceId, authenticationUser.Uuid)).First(x => !tokenId.HasValue || x.Item1.TokenId == tokenId);


                // AllowNavigationWrapping from the policy is passed through, so whether the path
                // may wrap around the card edges is set per policy, not per token.
                return (gridCardTokenEntry.Item1.VerifyFreeNagivation(gridCardTokenPolicy.AllowNavigationWrapping, code), gridCardTokenEntry.Item2);
            }

            throw new ArgumentException($"The response type {responseType} is not supported for Grid Card Challenge Response");
        }
    }
}
