/*
 * Manages four-digit activation codes for token assignments, and the policies that decide how
 * users receive them. Admin calls create, reveal or email a code. Each first loads the user behind
 * the assignment from Azure AD, the local user store, Okta or Salesforce, depending on the
 * assignment's identity source, and checks the caller's permissions against that user.
 * Self-service calls pick the caller's policy: one tied to their identity source if there is one,
 * otherwise the organisation-wide one. That policy decides whether a code is emailed after
 * self-registration or on request. ActivateToken uses up the code: a matching answer marks the
 * assignment activated and clears the code, so later create, reveal, email and activate calls
 * reject it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Entities.Email;
using ApplicationCore.Enums;
using ApplicationCore.Helpers;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Specifications;
using Microsoft.Extensions.Caching.Memory;

namespace ApplicationCore.Services
{
    /// <summary>
    /// Holds no state of its own between calls. Every method reloads the assignment or policy from
    /// its repository, and only the in-memory cache carries session data from earlier steps.
    /// </summary>
    public class TokenActivationService : ITokenActivationService
    {
        private readonly IAsyncRepository<TokenActivationPolicy> _asyncTokenActivationPolicyRepository;
        private readonly IEmailService _emailService;
        private readonly IAsyncRepository<TokenAssignment> _asyncTokenAssignmentRepository;
        /// <summary>
        /// Read only by SendActivationCode, which expects a SessionData entry stored under the
        /// session id by another part of the workflow.
        /// </summary>
        private readonly IMemoryCache _memoryCache;
        private readonly IAsyncRepository<IdentitySource> _asyncIdentitySourceRepository;
        private readonly IAzureADService _azureADService;
        private readonly IAsyncRepository<User> _asyncUserRepository;
        private readonly IOktaService _oktaService;
        private readonly ISalesForceService _salesForceService;

        public TokenActivationService(IAsyncRepository<TokenActivationPolicy> asyncTokenActivationPolicyRepository,
            IEmailService emailService, IAsyncRepository<TokenAssignment> asyncTokenAssignmentRepository,
            IMemoryCache memoryCache, IAsyncRepository<IdentitySource> asyncIdentitySourceRepository,
            IAzureADService azureADService, IAsyncRepository<User> asyncUserRepository, IOktaService oktaService, ISalesForceService salesForceService)
        {
            _asyncTokenActivationPolicyRepository = asyncTokenActivationPolicyRepository;
            _emailService = emailService;
            _asyncTokenAssignmentRepository = asyncTokenAssignmentRepository;
            _memoryCache = memoryCache;
            _asyncIdentitySourceRepository = asyncIdentitySourceRepository;
            _azureADService = azureADService;
            _asyncUserRepository = asyncUserRepository;
            _oktaService = oktaService;
            _salesForceService = salesForceService;
        }

        /// <summary>
        /// Overwrites any existing code with a fresh one, saves it, and then tries to email it if
        /// the request asks for that. The returned message always includes the code itself, so an
        /// admin can pass it on by hand even if the email fails.
        /// </summary>
        public async Task<CreateTokenActivationCodeResult> CreateTokenActivationCode(
            CreateTokenActivationCodeRequest request)
        {
            var tokenAssignment = await _asyncTokenAssignmentRepository.GetByIdAsync(request.TokenAssignmentId);
            var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(tokenAssignment.IdentitySourceId);
            IObjectAuthPropertyCheck centalUser = null;
            // Only Azure AD and local identity sources are matched here. An assignment from any
            // other source reaches the default branch and throws NotImplementedException before
            // any permission check or change is made.
            switch (identitySource)
            {
                case AzureAdIdentitySource azureAdIdentitySource:
                    centalUser = await _azureADService.GetUserFromAzureById(azureAdIdentitySource, tokenAssignment.IdentitySourceUserUuid);
                    break;
                case LocalIdentitySource localIdentitySource:
                    // For local users, IdentitySourceUserUuid holds the integer user id as text.
                    // Int32.Parse throws FormatException if it is not a number.
                    centalUser = await _asyncUserRepository.GetByIdAsync(Int32.Parse(tokenAssignment.IdentitySourceUserUuid));
                    break;
                default:
                    throw new NotImplementedException();
            }
            // The permission check runs against the user who owns the token, not against the token
            // itself. This way the caller's rights over that user decide access.
            if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, centalUser, "CAC"))
            {
                return new CreateTokenActivationCodeResult
                {
                    Success = false,
                    Message =
                        "Creating activation code failed. You are not authorized to create token activation codes for this user"
                };
            }

            // An activated token keeps Activated set and its code cleared, so a new code would
            // serve no purpose and the request is refused.
            if (tokenAssignment.Activated)
            {
                return new CreateTokenActivationCodeResult
                {
                    Success = false,
                    Message = "Creating activation code failed. Token already activated!"
                };
            }

            // The code is saved before the email attempt, so an email failure still leaves a
            // valid, stored code.
            tokenAssignment.ActivationCode = GenerateActivationCode();
            await _asyncTokenAssignmentRepository.UpdateAsync(tokenAssignment);

            // Three states: null means no email was requested, false means it was sent, and true
            // means sending threw. The message built below branches on these three states.
            bool? sendCodeToEmailFailed = null;
            try
            {
                if (request.EmailCodeToUser)
                {
                    // Splits the display name on single spaces and takes the first and last
                    // pieces. For example, "A B C" gives first name "A" and last name "C". A
                    // one-word name gives the same word for both, since names[^1] is then
                    // names[0].
                    var names = request.EmailName.Split(" ");
                    var firstName = names[0];
                    var lastName = names[^1];
                    await SendActivationCodeEmail(tokenAssignment.OrgId, tokenAssignment.ActivationCode, request.Email, firstName, lastName);
                    sendCodeToEmailFailed = false;
                }
            }
            catch
            {
                // Catches every exception, including a NullReferenceException from a null
                // EmailName. The method still reports overall success because the code was already
                // created and saved.
                sendCodeToEmailFailed = true;
            }

            var messageDetail = $"Activation code created. Code - {tokenAssignment.ActivationCode}";
            if (sendCodeToEmailFailed != null)
            {
                if (sendCodeToEmailFailed == false)
                {
                    messageDetail += $"\r\n\r\nCode emailed to {request.Email}({request.EmailName})";
                }
                else
                {
                    messageDetail += $"\r\n\r\nSending code to email {request.Email}({request.EmailName}) failed";
                }
            }

            return new CreateTokenActivationCodeResult
            {
                Success = true,
                Message = messageDetail
            };
        }

        /// <summary>
        /// Read-only: it returns the stored code in the message after the same user lookup and
        /// permission check as creation, and never changes the assignment. Unlike creation, it also
        /// handles Okta and Salesforce identity sources.
        /// </summary>
        public async Task<RevealActivationCodeResult> RevealActivationCode(
            RevealTokenActivationCodeRequest request)
        {
            var tokenAssignment = await _asyncTokenAssignmentRepository.GetByIdAsync(request.TokenAssignmentId);
            var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(tokenAssignment.IdentitySourceId);
            IObjectAuthPropertyCheck currentUser = null;
            switch (identitySource)
            {
                case AzureAdIdentitySource azureAdIdentitySource:
                    currentUser = await _azureADService.GetUserFromAzureById(azureAdIdentitySource,
                        tokenAssignment.IdentitySourceUserUuid);
                    break;
                case LocalIdentitySource localIdentitySource:
                    currentUser = await _asyncUserRepository.GetByIdAsync(Int32.Parse(tokenAssignment.IdentitySourceUserUuid));
                    break;
                case OktaIdentitySource oktaIdentitySource:
                    currentUser = await _oktaService.GetOktaUser(oktaIdentitySource,
                        tokenAssignment.IdentitySourceUserUuid);
                    break;
                case SalesForceIdentitySource salesForceIdentitySource:
                    currentUser = await _salesForceService.GetSalesForceUser(salesForceIdentitySource,
                        tokenAssignment.IdentitySourceUserUuid);
                    break;
                default:
                    throw new NotImplementedException();
            }
            if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, currentUser, "CAC"))
            {
                return new RevealActivationCodeResult
                {
                    Success = false,
                    Message = "You are not authorized to reveal activation codes for this users token"
                };
            }

            if (tokenAssignment.Activated)
            {
                return new RevealActivationCodeResult
                {
                    Success = false,
                    Message = "Revealing activation code failed. Token already activated!"
                };
            }

            // Checks in order: permission, then activation, then whether the code exists. A caller
            // without rights therefore learns nothing about the token's state.
            if (String.IsNullOrWhiteSpace(tokenAssignment.ActivationCode))
            {
                return new RevealActivationCodeResult
                {
                    Success = false,
                    Message = "Activation code has not been created for this token"
                };
            }

            return new RevealActivationCodeResult()
            {
                Success = true,
                Message = $"Token Activation Code - {tokenAssignment.ActivationCode}"
            };
        }

        /// <summary>
        /// Emails the existing code rather than making a new one, using the same checks as
        /// RevealActivationCode. The result type is shared with that method. Any exception from the
        /// email service is passed up to the caller, unlike in CreateTokenActivationCode.
        /// </summary>
        public async Task<RevealActivationCodeResult> EmailActivationCode(EmailTokenActivationCodeRequest request)
        {
            var tokenAssignment = await _asyncTokenAssignmentRepository.GetByIdAsync(request.TokenAssignmentId);
            var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(tokenAssignment.IdentitySourceId);
            // Filled in by every branch of the switch that does not throw, so it is definitely
            // assigned where the email body uses it.
            string firstName;
            IObjectAuthPropertyCheck currentUser = null;
            switch (identitySource)
            {
                case AzureAdIdentitySource azureAdIdentitySource:
                    var azureUser = await _azureADService.GetUserFromAzureById(azureAdIdentitySource, tokenAssignment.IdentitySourceUserUuid);
                    // Uses the Azure given name when it is set. Otherwise it falls back to the
                    // first space-separated word of the display name.
                    firstName = String.IsNullOrWhiteSpace(azureUser.GivenName)
                        ? azureUser.DisplayName.Split(" ")[0]
                        : azureUser.GivenName;
                    currentUser = azureUser;
                    break;
                case LocalIdentitySource localIdentitySource:
                    var localUser = await _asyncUserRepository.GetByIdAsync(Int32.Parse(tokenAssignment.IdentitySourceUserUuid));
                    firstName = localUser.FirstName;
                    currentUser = localUser;
                    break;
                case OktaIdentitySource oktaIdentitySource:
                    var oktaUser = await _oktaService.GetOktaUser(oktaIdentitySource,
                        tokenAssignment.IdentitySourceUserUuid);
                    firstName = oktaUser.Profile.FirstName;
                    currentUser = oktaUser;
                    break;
                case SalesForceIdentitySource salesForceIdentitySource:
                    var salesForceUser = await _salesForceService.GetSalesForceUser(salesForceIdentitySource,
                        tokenAssignment.IdentitySourceUserUuid);
                    firstName = salesForceUser.FirstName;
                    currentUser = salesForceUser;
                    break;
                default:
                    throw new NotImplementedException();
            }

            if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, currentUser, "CAC"))
            {
                return new RevealActivationCodeResult
                {
                    Success = false,
                    Message = "You are not authorized to reveal activation codes for this users token"
                };
            }

            if (tokenAssignment.Activated)
            {
                return new RevealActivationCodeResult
                {
                    Success = false,
                    Message = "Revealing activation code failed. Token already activated!"
                };
            }

            if (String.IsNullOrWhiteSpace(tokenAssignment.ActivationCode))
            {
                return new RevealActivationCodeResult
                {
                    Success = false,
                    Message = "Activation code has not been created for this token"
                };
            }

            // The greeting uses the first name from the identity source. The recipient address and
            // display name come from the request, so the two can differ.
            var email = new EmailMessage();
            email.Content = $"<!DOCTYPE html><html><p>Dear {firstName},</p>" +
                            $"<p>Your activation code is {tokenAssignment.ActivationCode}</p></html>";
            email.Subject = "Your activation code";
            email.ToAddresses.Add(new EmailAddress() { Address = request.Email, Name = request.EmailName });

            await _emailService.Send(email, tokenAssignment.OrgId);
            return new RevealActivationCodeResult()
            {
                Success = true,
                Message = "Email Sent"
            };
        }

        /// <summary>
        /// Called after a user registers a token themselves. If the chosen policy allows it, a new
        /// code is generated, saved and emailed to the registering user's own address. The returned
        /// options tell the client whether a code went out and how the user can activate.
        /// </summary>
        public async Task<TokenSelfRegistrationActivationOptionsResult> ProcessTokenSelfRegistration(
            AuthenticationUser authenticationUser,
            TokenAssignment tokenAssignment)
        {
            // Picks the policy that applies to this user. A policy tied to the user's identity
            // source wins, and the organisation-wide policy (no identity source) is the fallback.
            // GetTokenSelfActivationOptions and SendActivationCode repeat the same two-step
            // lookup.
            IReadOnlyList<TokenActivationPolicy> tokenActivationPolicies =
                await _asyncTokenActivationPolicyRepository.ListAsync(new TokenActivationPolicyByOrgIdSpecification(authenticationUser.OrgId));
            var tokenActivationPolicy =
                tokenActivationPolicies.FirstOrDefault(x => x.IdentitySourceId.HasValue && x.IdentitySourceId.Value == authenticationUser.IdentitySourceId);
            if (tokenActivationPolicy == null)
            {
                tokenActivationPolicy =
                    tokenActivationPolicies.FirstOrDefault(x => x.OrgId == authenticationUser.OrgId && !x.IdentitySourceId.HasValue);
            }
            if (tokenActivationPolicy.SendActivationCodeAfterSelfRegister)
            {
                // Replaces any earlier code on the assignment, so only the most recently emailed
                // code can activate the token.
                tokenAssignment.ActivationCode = GenerateActivationCode(tokenActivationPolicy);
                await _asyncTokenAssignmentRepository.UpdateAsync(tokenAssignment);
                await SendActivationCodeEmail(authenticationUser.OrgId, tokenAssignment.ActivationCode,
                    authenticationUser.Email, authenticationUser.FirstName, authenticationUser.LastName);
            }

            // ActivationCodeSent mirrors the policy flag, because the code above emails exactly
            // when that flag is set. If sending throws, the exception escapes before this result
            // is built.
            return new TokenSelfRegistrationActivationOptionsResult
            {
                ActivationCodeSent = tokenActivationPolicy.SendActivationCodeAfterSelfRegister,
                ActivationOptions = new TokenSelfActivationOptions
                {
                    ActivationCodeChannels =
                        new List<KeyValuePair<string, string>>
                        {
                            new("EMAIL", ObscureEmailAddress(authenticationUser.Email))
                        },
                    ContactInformationForActivation = tokenActivationPolicy.ContactInformationForActivation,
                    UserCanSendActivationCode = tokenActivationPolicy.AllowUsersToRequestActivationCode
                }
            };
        }

        /// <summary>
        /// Reads the same policy as self-registration and returns only the activation options. It
        /// changes no assignment and sends nothing.
        /// </summary>
        public async Task<TokenSelfActivationOptions> GetTokenSelfActivationOptions(SessionData sessionData)
        {
            IReadOnlyList<TokenActivationPolicy> tokenActivationPolicies =
                await _asyncTokenActivationPolicyRepository.ListAsync(new TokenActivationPolicyByOrgIdSpecification(sessionData.AuthenticationUser.OrgId));
            var tokenActivationPolicy =
                tokenActivationPolicies.FirstOrDefault(x => x.IdentitySourceId.HasValue && x.IdentitySourceId.Value == sessionData.AuthenticationUser.IdentitySourceId);
            if (tokenActivationPolicy == null)
            {
                tokenActivationPolicy =
                    tokenActivationPolicies.FirstOrDefault(x => x.OrgId == sessionData.AuthenticationUser.OrgId && !x.IdentitySourceId.HasValue);
            }

            var activationCodeChannels =
                new List<KeyValuePair<string, string>>
                {
                    new("EMAIL", ObscureEmailAddress(sessionData.AuthenticationUser.Email))
                };

            return new TokenSelfActivationOptions
            {
                ActivationCodeChannels = activationCodeChannels,
                ContactInformationForActivation = tokenActivationPolicy.ContactInformationForActivation,
                UserCanSendActivationCode = tokenActivationPolicy.AllowUsersToRequestActivationCode
            };
        }

        /// <summary>
        /// Checks a user's answer against the stored code. The answer is either the plain code or
        /// an MSCHAPv2 challenge/response in which the code acts as the password for the given
        /// username.
        /// </summary>
        public async Task<TokenActivationResult> ActivateToken(int tokenAssignmentId, string username,
            WorkflowStepResponseType responseType, object response)
        {
            var tokenAssignment = await _asyncTokenAssignmentRepository.GetByIdAsync(tokenAssignmentId);
            // A cleared code means either none was ever created or the token was already
            // activated. Both cases are refused before the response is looked at.
            if (tokenAssignment.ActivationCode == null)
            {
                return new TokenActivationResult
                {
                    Success = false,
                    ErrorMessage = "Activation code has not been created for token"
                };
            }

            bool success;
            switch (responseType)
            {
                case WorkflowStepResponseType.Plaintext:
                    // An ordinal string comparison, so the leading zeroes matter: "0042" matches,
                    // but "42" does not.
                    success = (string)response == tokenAssignment.ActivationCode;
                    break;
                case WorkflowStepResponseType.Mschapv2:
                    // The caller must pass an Mschapv2WorkflowStepResponse object for this type.
                    // Anything else makes the cast throw InvalidCastException.
                    var mschapv2Response = (Mschapv2WorkflowStepResponse)response;
                    success = Mschapv2Verifier.VerifyChallengeResponse(username, tokenAssignment.ActivationCode,
                        mschapv2Response.Challenge, mschapv2Response.Response);
                    break;
                default:
                    throw new ArgumentException($"The response type {responseType} is not supported for OTP");
            }

            if (success)
            {
                // Clearing the code makes it single-use: a second attempt with the same code is
                // stopped by the null check above.
                tokenAssignment.Activated = true;
                tokenAssignment.ActivationCode = null;
                // Only a successful attempt is saved. Wrong answers change nothing, and no count
                // of attempts is kept here.
                await _asyncTokenAssignmentRepository.UpdateAsync(tokenAssignment);
            }

            return new TokenActivationResult
            {
                Success = success,
                ErrorMessage = success ? null : "Code incorrect"
            };
        }

        /// <summary>
        /// Sends the current code when a self-service user asks for one. The session found in the
        /// memory cache supplies the user's organisation, identity source, email address and the
        /// assignment being activated.
        /// </summary>
        public async Task<SendActivationCodeResult> SendActivationCode(string sessionId, string channel)
        {
            if (!_memoryCache.TryGetValue<SessionData>(sessionId, out var sessionData))
            {
                return new SendActivationCodeResult
                {
                    Success = false,
                    ErrorMessage = "Session not found"
                };
            }

            IReadOnlyList<TokenActivationPolicy> tokenActivationPolicies =
                await _asyncTokenActivationPolicyRepository.ListAsync(new TokenActivationPolicyByOrgIdSpecification(sessionData.AuthenticationUser.OrgId));
            var tokenActivationPolicy =
                tokenActivationPolicies.FirstOrDefault(x => x.IdentitySourceId.HasValue && x.IdentitySourceId.Value == sessionData.AuthenticationUser.IdentitySourceId);
            if (tokenActivationPolicy == null)
            {
                tokenActivationPolicy =
                    tokenActivationPolicies.FirstOrDefault(x => x.OrgId == sessionData.AuthenticationUser.OrgId && !x.IdentitySourceId.HasValue);
            }

            // A policy-level switch: even with a valid session, users may only request codes when
            // the policy allows it.
            if (!tokenActivationPolicy.AllowUsersToRequestActivationCode)
            {
                return new SendActivationCodeResult
                {
                    Success = false,
                    ErrorMessage = "You are not permitted to send activation codes"
                };
            }

            if (channel == "EMAIL")
            {
                // CurrentStepAssignmentId must have a value here. Reading .Value on an empty
                // nullable throws InvalidOperationException.
                var tokenAssignment = await _asyncTokenAssignmentRepository
                    .GetByIdAsync(sessionData.CurrentStepAssignmentId.Value);
                // An existing code is reused rather than replaced, so a code sent earlier stays
                // valid when the user asks again. A new code is only generated and saved when none
                // is stored.
                if (String.IsNullOrWhiteSpace(tokenAssignment.ActivationCode))
                {
                    tokenAssignment.ActivationCode = GenerateActivationCode(tokenActivationPolicy);
                    await _asyncTokenAssignmentRepository.UpdateAsync(tokenAssignment);
                }
                await SendActivationCodeEmail(sessionData.AuthenticationUser.OrgId, tokenAssignment.ActivationCode,
                    sessionData.AuthenticationUser.Email, sessionData.AuthenticationUser.FirstName,
                    sessionData.AuthenticationUser.LastName);
            }
            else
            {
                // Only the "EMAIL" channel, the one offered by the options methods, is handled.
                // Any other channel string throws.
                throw new NotImplementedException();
            }

            return new SendActivationCodeResult
            {
                Success = true
            };
        }

        /// <summary>
        /// Applies every editable field from the request, then checks any change of identity source
        /// for a clash. The entity is saved only after both the permission check and the clash
        /// check pass.
        /// </summary>
        public async Task UpdateTokenActivationPolicy(TokenActivationPolicyUpdateRequest request)
        {
            var policy = await _asyncTokenActivationPolicyRepository.GetByIdAsync(request.PolicyId);
            if (policy == null)
            {
                throw new ArgumentException("Policy not found");
            }
            if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, policy, "UP"))
            {
                throw new AuthorizationException("You are not authorized to update this policy");
            }

            policy.Name = request.Name;
            policy.Description = request.Description;
            policy.Status = request.PolicyStatus;
            policy.ContactInformationForActivation = request.ContactInformationForActivation;
            policy.SendActivationCodeAfterSelfRegister = request.SendActivationCodeAfterSelfRegister;
            policy.AllowUsersToRequestActivationCode = request.AllowUsersToRequestActivationCode;

            // The int? comparison treats two nulls as equal. This lookup therefore only runs when
            // the scope actually changes, for example from organisation-wide to one identity
            // source.
            if (policy.IdentitySourceId != request.IdentitySourceId)
            {
                // Allows at most one policy for each organisation and identity source pair, with
                // null meaning organisation-wide. The two-step lookup in the self-service methods
                // depends on this.
                var existingPolicy = await _asyncTokenActivationPolicyRepository.FirstOrDefaultAsync(new TokenActivationPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification(policy.OrgId, request.IdentitySourceId));
                if (existingPolicy != null)
                {
                    var identitySourceId = existingPolicy.IdentitySourceId;
                    // A null IdentitySourceId means the clashing policy is the organisation-wide
                    // one, so the message names it that way instead of reading the navigation
                    // property.
                    var identitySourceName = identitySourceId.HasValue ? existingPolicy.IdentitySource.IdentitySourceName : "all identity sources";
                    throw new ArgumentException($"A policy, {existingPolicy.Name}, with the identity source set to {identitySourceName} already exists");
                }
                // Set only after the clash check passes. If that check throws, UpdateAsync is
                // never reached.
                policy.IdentitySourceId = request.IdentitySourceId;
            }

            await _asyncTokenActivationPolicyRepository.UpdateAsync(policy);
        }

        /// <summary>
        /// Creation is checked against the target organisation rather than an existing object. It
        /// applies the same one-policy-per-identity-source rule as UpdateTokenActivationPolicy
        /// before adding.
        /// </summary>
        public async Task CreateTokenActivationPolicy(TokenActivationPolicyCreateRequest request)
        {
            if (!PermissionsHelper.CanUserCreateTopLevelResourceOrInstallLicense(request.PermissionsClaimValue, request.OrgId, "POL"))
            {
                throw new AuthorizationException("You are not authorized to create policies");
            }

            var existingPolicy = await _asyncTokenActivationPolicyRepository.FirstOrDefaultAsync(new TokenActivationPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification(request.OrgId, request.IdentitySourceId));
            if (existingPolicy != null)
            {
                var identitySourceId = existingPolicy.IdentitySourceId;
                var identitySourceName = identitySourceId.HasValue ? existingPolicy.IdentitySource.IdentitySourceName : "all identity sources";
                throw new ArgumentException($"A policy, {existingPolicy.Name}, with the identity source set to {identitySourceName} already exists");
            }

            // The constructor takes the identifying fields. The activation options and identity
            // source are set through the object initializer.
            await _asyncTokenActivationPolicyRepository.AddAsync(new TokenActivationPolicy(request.OrgId, request.Name, request.Description, request.PolicyStatus) {
                AllowUsersToRequestActivationCode = request.AllowUsersToRequestActivationCode,
                ContactInformationForActivation = request.ContactInformationForActivation,
                SendActivationCodeAfterSelfRegister = request.SendActivationCodeAfterSelfRegister,
                IdentitySourceId = request.IdentitySourceId
            });
        }

        /// <summary>
        /// Keeps the first two characters of the part before "@" and replaces the rest with '*'.
        /// For example, the local part "abcdef" becomes "ab****" and the domain is kept as it is. A
        /// local part of two characters or fewer is returned unchanged, and only the first two
        /// parts of the split are used.
        /// </summary>
        private static string ObscureEmailAddress(string emailAddress)
        {
            var parts = emailAddress.Split("@");
            if (parts[0].Length > 2)
            {
                // A fresh array the same length as the local part, so the masked text keeps the
                // original length.
                var charArray = new char[parts[0].Length];
                for (var i = 0; i < parts[0].Length; i++)
                {
                    charArray[i] = i < 2 ? parts[0][i] : '*';
                }

                return new String(charArray) + "@" + parts[1];
            }
            
            return emailAddress;
        }

        /// <summary>
        /// Builds the HTML activation email with the first name in the greeting. It addresses the
        /// message to the given email under the name "first last" and sends it on behalf of the
        /// organisation. Exceptions from the email service reach the caller.
        /// </summary>
        private async Task SendActivationCodeEmail(int orgId, string activationCode, string emailAddress,
            string firstName, string lastName)
        {
            var email = new EmailMessage();
            email.Content = $"<!DOCTYPE html><html><p>Dear {firstName},</p>" +
                            $"<p>Your activation code is {activationCode}</p></html>";
            email.Subject = "Your activation code";
            email.ToAddresses.Add(new EmailAddress() { Address = emailAddress, Name = firstName + " " + lastName });

            await _emailService.Send(email, orgId);
        }

        private static string GenerateActivationCode(TokenActivationPolicy tokenActivationPolicy = null)
        {
            // Draws a value from 0 to 9999 inclusive using the cryptographic random number
            // generator. The upper bound of GetInt32 is exclusive.
            var code = RandomNumberGenerator.GetInt32(0, 10000).ToString();
            // Left-pads the number to four digits. For example, 42 gives "42", the length
            // difference is 2, and the loop produces "0042". A value of 0 becomes "0000".
            var leadingZeroesLength = 4 - code.Length;
            for (int i = 0; i < leadingZeroesLength; i++)
            {
                code = "0" + code;
            }

            return code;
        }
    }
}
