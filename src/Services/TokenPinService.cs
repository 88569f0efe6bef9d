/*
 * Manages the PINs stored on token assignments. ResetTokenPin finds the assigned user through the
 * assignment's identity source, authorizes the caller against that user, saves the new PIN and can
 * email it; UpdateServerPin saves a PIN with no checks. CheckPinPolicyCompliance and IsPinRequired
 * both look up a per-product token policy, first for the assignment's identity source and then, if
 * none exists, the organisation-wide one stored with a null identity source. The compliance check
 * also resolves the PIN policy in the same order to test for PIN expiry.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Entities.Email;
using ApplicationCore.Enums;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Specifications;

namespace ApplicationCore.Services
{
    public class TokenPinService : ITokenPinService
    {
        private readonly IAsyncRepository<TokenAssignment> _asyncTokenAssignmentRepository;
        private readonly IAsyncRepository<IdentitySource> _asyncIdentitySourceRepository;
        private readonly IAzureADService _azureADService;
        private readonly IAsyncRepository<User> _asyncUserRepository;
        private readonly IAsyncRepository<RfidTokenPolicy> _asyncRfidTokenPolicyRepository;
        private readonly IAsyncRepository<PinPolicy> _asyncPinPolicyRepository;
        private readonly IOktaService _oktaService;
        private readonly ISalesForceService _salesForceService;
        private readonly IEmailService _emailService;
        private readonly IAsyncRepository<DeviceFingerprintTokenPolicy> _asyncDeviceFingerprintTokenPolicyRepository;
        private readonly IAsyncRepository<GridCardTokenPolicy> _asyncGridCardTokenPolicyRepository;

        public TokenPinService(
            IAsyncRepository<TokenAssignment> asyncTokenAssignmentRepository,
            IAsyncRepository<IdentitySource> asyncIdentitySourceRepository,
            IAzureADService azureADService,
            IAsyncRepository<User> asyncUserRepository,
            IAsyncRepository<RfidTokenPolicy> asyncRfidTokenPolicyRepository,
            IAsyncRepository<PinPolicy> asyncPinPolicyRepository,
            IOktaService oktaService,
            ISalesForceService salesForceService,
            IEmailService emailService,
            IAsyncRepository<DeviceFingerprintTokenPolicy> asyncDeviceFingerprintTokenPolicyRepository,
            IAsyncRepository<GridCardTokenPolicy> asyncGridCardTokenPolicyRepository
        )
        {
            _asyncTokenAssignmentRepository = asyncTokenAssignmentRepository;
            _asyncIdentitySourceRepository = asyncIdentitySourceRepository;
            _azureADService = azureADService;
            _asyncUserRepository = asyncUserRepository;
            _asyncRfidTokenPolicyRepository = asyncRfidTokenPolicyRepository;
            _asyncPinPolicyRepository = asyncPinPolicyRepository;
            _oktaService = oktaService;
            _salesForceService = salesForceService;
            _emailService = emailService;
            _asyncDeviceFingerprintTokenPolicyRepository = asyncDeviceFingerprintTokenPolicyRepository;
            _asyncGridCardTokenPolicyRepository = asyncGridCardTokenPolicyRepository;
        }

        /// <summary>
        /// Failures before the update come back as a result with Success false. The exception is an
        /// identity source type the switch does not handle, which throws NotSupportedException. No
        /// try/catch wraps this method, so repository and service exceptions also propagate to the
        /// caller.
        /// </summary>
        public async Task<ResetTokenPinResult> ResetTokenPin(ResetTokenPinRequest request)
        {
            var tokenAssignment = await _asyncTokenAssignmentRepository
                .FirstOrDefaultAsync(new TokenAssignmentWithTokenByTokenAssignmentIdSpecification(request.TokenAssignmentId));

            if(tokenAssignment == null)
            {
                return new ResetTokenPinResult
                {
                    Success = false,
                    Message = "Resetting token PIN failed. Token assignment not found!"
                };
            }

            // A null identity source matches none of the type patterns below and falls to the
            // default case, which throws.
            var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(tokenAssignment.IdentitySourceId);
            // Holds the user object returned by whichever identity source applies. It stays null
            // when that lookup finds nothing, and the check after the switch turns that into "User
            // not found".
            IObjectAuthPropertyCheck objectForPermissionsCheck = null;
            // The user's login name for the optional email; each identity source keeps it under a
            // different property.
            string upn;

            switch(identitySource)
            {
                case AzureAdIdentitySource ais:
                    var azureAdUser = await _azureADService.GetUserFromAzureById(ais, tokenAssignment.IdentitySourceUserUuid);
                    upn = azureAdUser?.Upn;
                    objectForPermissionsCheck = azureAdUser;
                    break;
                case LocalIdentitySource:
                    // Local users are keyed by an integer id stored as text in
                    // IdentitySourceUserUuid. int.Parse throws FormatException if the stored value
                    // is not numeric, and nothing here catches it.
                    var user = await _asyncUserRepository.GetByIdAsync(int.Parse(tokenAssignment.IdentitySourceUserUuid));
                    upn = user?.UserName;
                    objectForPermissionsCheck = user;
                    break;
                case OktaIdentitySource ois:
                    var oktaUser = await _oktaService.GetOktaUser(ois, tokenAssignment.IdentitySourceUserUuid);
                    upn = oktaUser?.Profile.Login;
                    objectForPermissionsCheck = oktaUser;
                    break;
                case SalesForceIdentitySource sis:
                    var salesForceUser = await _salesForceService.GetSalesForceUser(sis, tokenAssignment.IdentitySourceUserUuid);
                    upn = salesForceUser?.Username;
                    objectForPermissionsCheck = salesForceUser;
                    break;
                default:
                    throw new NotSupportedException("Unsupported identity source type");
            }

            if(objectForPermissionsCheck == null)
            {
                return new ResetTokenPinResult
                {
                    Success = false,
                    Message = "Resetting token PIN failed. User not found!"
                };
            }

            // Permission is checked against the user the token is assigned to, not against the
            // token or the assignment.
            if(!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, objectForPermissionsCheck, "RTP"))
            {
                return new ResetTokenPinResult
                {
                    Success = false,
                    Message = "Resetting token PIN failed. You are not authorized to reset the token PIN for this user"
                };
            }

            // These three fields are set together: the new PIN, its set time in UTC, and whether
            // the user must change it at next login. CheckPinPolicyCompliance measures PIN expiry
            // from that set time.
            tokenAssignment.Pin = request.Pin;
            tokenAssignment.PinSetDate = DateTime.UtcNow;
            tokenAssignment.PinChangeAtNextLogin = request.UserMustChangePinDuringNextLogin;
            await _asyncTokenAssignmentRepository.UpdateAsync(tokenAssignment);

            // This block runs only after UpdateAsync has completed, so a failure while building or
            // sending the email comes after the PIN update call has already been made.
            if (request.EmailPin)
            {
                var emailMessage = new EmailMessage();
                // The greeting uses the part of EmailName before its first space. The body carries
                // the token's serial number, the user's login name and the new PIN.
                emailMessage.Content = $"<!DOCTYPE html><html>" +
                    $"<p>Dear {request.EmailName.Split(" ")[0]},</p>" +
                    $"<p>The PIN for token {tokenAssignment.Token.SerialNumber} assigned to your account ({upn}) has been reset. Please find your PIN below</p>" +
                    $"<p>Pin: {request.Pin}</p>";
                emailMessage.Subject = "SafeID Token Service - Token PIN Reset";
                emailMessage.ToAddresses.Add(new EmailAddress() { Address = request.Email, Name = request.EmailName });

                // The identity source's OrgId is passed to the email service along with the
                // message.
                await _emailService.Send(emailMessage, identitySource.OrgId);
            }

            return new ResetTokenPinResult
            {
                Success = true,
                Message = "PIN reset successfully"
            };
        }

        /// <summary>
        /// Saves a PIN with no permission or policy check and clears PinChangeAtNextLogin, so a
        /// user who was forced to change the PIN is no longer flagged. It reports success whenever
        /// UpdateAsync does not throw.
        /// </summary>
        public async Task<UpdateServerPinResult> UpdateServerPin(TokenAssignment tokenAssignment, string newPin)
        {
            tokenAssignment.Pin = newPin;
            tokenAssignment.PinSetDate = DateTime.UtcNow;
            tokenAssignment.PinChangeAtNextLogin = false;
            await _asyncTokenAssignmentRepository.UpdateAsync(tokenAssignment);

            return new UpdateServerPinResult() { Success = true };
        }

        /// <summary>
        /// The product-specific token policy decides whether a PIN is needed at all. If it is not,
        /// the assignment is compliant at once and the expiry check below is skipped. If it is
        /// needed and the PIN is blank, the result fails with "PIN cannot be empty!"; otherwise the
        /// switch breaks and expiry is checked. Product types outside the three handled cases throw
        /// NotSupportedException.
        /// </summary>
        public async Task<TokenPinPolicyComplianceCheckResult> CheckPinPolicyCompliance(TokenAssignment tokenAssignment)
        {
            switch (tokenAssignment.TokenProductType)
            {
                case TokenProductType.RfidToken:
                    var rfidTokenPolicy = await _asyncRfidTokenPolicyRepository
                        .FirstOrDefaultAsync(new RfidTokenPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification(tokenAssignment.OrgId, tokenAssignment.IdentitySourceId));

                    // Check for an org wide policy if none has been defined specific to the identity source
                    if (rfidTokenPolicy == null)
                        rfidTokenPolicy = await _asyncRfidTokenPolicyRepository
                        .FirstOrDefaultAsync(new RfidTokenPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification(tokenAssignment.OrgId, null));

                    if (!rfidTokenPolicy.PinRequired)
                        return new TokenPinPolicyComplianceCheckResult() { Compliant = true };
                    else if (String.IsNullOrWhiteSpace(tokenAssignment.Pin))
                        return new TokenPinPolicyComplianceCheckResult() { Compliant = false, ErrorMessage = "PIN cannot be empty!" };
                    // Reaching break means a PIN is required and present, so control continues to
                    // the expiry check after the switch; the other two product cases work the same
                    // way.
                    break;
                case TokenProductType.DeviceFingerprintToken:
                    var deviceFingerprintTokenPolicy = await _asyncDeviceFingerprintTokenPolicyRepository
                        .FirstOrDefaultAsync(new DeviceFingerprintTokenPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification(tokenAssignment.OrgId, tokenAssignment.IdentitySourceId));

                    // Check for an org wide policy if none has been defined specific to the identity source
                    if (deviceFingerprintTokenPolicy == null)
                        deviceFingerprintTokenPolicy = await _asyncDeviceFingerprintTokenPolicyRepository
                        .FirstOrDefaultAsync(new DeviceFingerprintTokenPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification(tokenAssignment.OrgId, null));

                    if (!deviceFingerprintTokenPolicy.PinRequired)
                        return new TokenPinPolicyComplianceCheckResult() { Compliant = true };
                    else if (String.IsNullOrWhiteSpace(tokenAssignment.Pin))
                        return new TokenPinPolicyComplianceCheckResult() { Compliant = false, ErrorMessage = "PIN cannot be empty!" };
                    break;
                case TokenProductType.GridCardToken:
                    var gridCardTokenPolicy = await _asyncGridCardTokenPolicyRepository
                        .FirstOrDefaultAsync(new GridCardTokenPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification(tokenAssignment.OrgId, tokenAssignment.IdentitySourceId));

                    // Check for an org wide policy if none has been defined specific to the identity source
                    if (gridCardTokenPolicy == null)
                        gridCardTokenPolicy = await _asyncGridCardTokenPolicyRepository
                        .FirstOrDefaultAsync(new GridCardTokenPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification(tokenAssignment.OrgId, null));

                    if (!gridCardTokenPolicy.PinRequired)
                        return new TokenPinPolicyComplianceCheckResult() { Compliant = true };
                    else if (String.IsNullOrWhiteSpace(tokenAssignment.Pin))
                        return new TokenPinPolicyComplianceCheckResult() { Compliant = false, ErrorMessage = "PIN cannot be empty!" };
                    break;
                default:
                    throw new NotSupportedException("Unsupported token product type");
            }

            var pinPolicy = await _asyncPinPolicyRepository
                .FirstOrDefaultAsync(new PinPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification(tokenAssignment.OrgId, tokenAssignment.IdentitySourceId));

            // Check for an org wide policy if none has been defined specific to the identity source
            if(pinPolicy == null)
                pinPolicy = await _asyncPinPolicyRepository
                .FirstOrDefaultAsync(new PinPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification(tokenAssignment.OrgId, null));

            // A zero lifetime means the PIN will never has to be changed
            if (pinPolicy.PinLifeTimeInDays > 0)
            {
                // Age is measured in fractional days from PinSetDate in UTC. With a 90-day
                // lifetime, a PIN set 90.5 days ago has expired, while one set exactly 90 days ago
                // is still compliant because the comparison is strictly greater than.
                if ((DateTime.UtcNow - tokenAssignment.PinSetDate.Value).TotalDays > pinPolicy.PinLifeTimeInDays)
                    return new TokenPinPolicyComplianceCheckResult() { Compliant = false, ErrorMessage = "PIN has expired" };
            }

            // Reached when a PIN is either not needed by the token policy or present, and the
            // lifetime is zero or the PIN is younger than it.
            return new TokenPinPolicyComplianceCheckResult() { Compliant = true };
        }

        /// <summary>
        /// Uses the same two-step policy lookup as CheckPinPolicyCompliance but returns only
        /// PinRequired and never consults the PIN policy. Unlike the compliance check, an unhandled
        /// product type returns false here instead of throwing.
        /// </summary>
        public async Task<bool> IsPinRequired(int orgId, int identitySourceId, TokenProductType tokenProductType)
        {
            switch (tokenProductType)
            {
                case TokenProductType.RfidToken:
                    var rfidTokenPolicy = await _asyncRfidTokenPolicyRepository.FirstOrDefaultAsync(new RfidTokenPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification(orgId, identitySourceId));

                    // Check for an org wide policy if none has been defined specific to the identity source
                    if (rfidTokenPolicy == null)
                        rfidTokenPolicy = await _asyncRfidTokenPolicyRepository.FirstOrDefaultAsync(new RfidTokenPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification(orgId, null));

                    return rfidTokenPolicy.PinRequired;
                case TokenProductType.DeviceFingerprintToken:
                    var deviceFingerprintTokenPolicy = await _asyncDeviceFingerprintTokenPolicyRepository.FirstOrDefaultAsync(new DeviceFingerprintTokenPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification(orgId, identitySourceId));

                    // Check for an org wide policy if none has been defined specific to the identity source
                    if (deviceFingerprintTokenPolicy == null)
                        deviceFingerprintTokenPolicy = await _asyncDeviceFingerprintTokenPolicyRepository.FirstOrDefaultAsync(new DeviceFingerprintTokenPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification(orgId, null));

                    return deviceFingerprintTokenPolicy.PinRequired;
                case TokenProductType.GridCardToken:
                    var gridCardTokenPolicy = await _asyncGridCardTokenPolicyRepository.FirstOrDefaultAsync(new GridCardTokenPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification(orgId, identitySourceId));

                    // Check for an org wide policy if none has been defined specific to the identity source
                    if (gridCardTokenPolicy == null)
                        gridCardTokenPolicy = await _asyncGridCardTokenPolicyRepository.FirstOrDefaultAsync(new GridCardTokenPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification(orgId, null));

                    return gridCardTokenPolicy.PinRequired;
                default:
                    return false;
            }
        }
    }
}
