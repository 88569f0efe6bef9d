/*
 * Manages an organisation's users and keeps locally stored users and token assignments in step
 * with an Azure AD directory. Create, edit and delete first check the caller's permissions claim
 * against the target organisation, then change the user repository; create and edit also email a
 * password reset link when a user gains a login name. A directory's deletion monitor is enabled by
 * first removing local records for users that no longer exist in the directory, then creating a
 * change subscription whose client state is kept only as a salted PBKDF2 hash.
 * ProcessUsersDeletion handles each reported deletion. SyncUsers rebuilds the monitor from
 * scratch, and long steps report through OnTaskProgress.
 */
using ApplicationCore.Authorization;
using ApplicationCore.EventArguments;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Entities;
using ApplicationCore.Specifications;
using Ardalis.Specification;
using System.Security.Cryptography;
using System.Security;
using ApplicationCore.Entities.Email;
using ApplicationCore.Enums;

namespace ApplicationCore.Services
{
    /// <summary>
    /// Stateless apart from its injected dependencies and the progress event, so one instance can
    /// serve successive requests; every operation either completes its steps in order or stops at
    /// the first exception.
    /// </summary>
    public class UserService : IUserService
    {
        /// <summary>
        /// Generic user repository used for create, edit and delete by numeric user id.
        /// </summary>
        readonly IAsyncRepository<User> _asyncUsersRepository;
        readonly IUserAuthenticationService _userAuthenticationService;
        readonly IEmailService _emailService;
        /// <summary>
        /// Used to list the directory user identifiers referenced by token assignments; the generic
        /// token assignment repository below loads and deletes the assignments themselves.
        /// </summary>
        readonly ITokenAssignmentRepository _tokenAssignmentRepository;
        /// <summary>
        /// Supplies and removes users keyed by their directory identifier rather than by user id.
        /// </summary>
        readonly IUserRepository _userRepository;
        /// <summary>
        /// Identity sources are loaded with their user subscription attached, so its presence can
        /// be checked and changed.
        /// </summary>
        readonly IAsyncRepository<IdentitySource> _asyncIdentitySourceRepository;
        readonly IAzureADService _azureADService;
        readonly IAsyncRepository<TokenAssignment> _asyncTokenAssignmentRepository;
        readonly IRequestProcessingManagementService _requestProcessingManagementService;
        readonly IActivityLogService _activityLogService;

        /// <summary>
        /// Starts as an empty handler, so Invoke can be called without a null check when no one has
        /// subscribed; messages with Finished = true mark the end of a monitor operation.
        /// </summary>
        public event EventHandler<ProgressEventArgs> OnTaskProgress = (a,b) => { };
        /// <summary>
        /// Each dependency is stored as given; none is checked here.
        /// </summary>
        public UserService(IAsyncRepository<User> asyncUserRepository,
            IUserAuthenticationService userAuthenticationService, 
            IEmailService emailService, 
            ITokenAssignmentRepository tokenAssignmentRepository, 
            IUserRepository userRepository,
            IAsyncRepository<IdentitySource> asyncIdentitySourceRepository, 
            IAzureADService azureADService, 
            IRequestProcessingManagementService requestProcessingManagementService,
            IActivityLogService activityLogService, IAsyncRepository<TokenAssignment> asyncTokenAssignmentRepository)
        {
            _asyncUsersRepository = asyncUserRepository;
            _userAuthenticationService = userAuthenticationService;
            _emailService = emailService;
            _tokenAssignmentRepository = tokenAssignmentRepository;
            _userRepository = userRepository;
            _asyncIdentitySourceRepository = asyncIdentitySourceRepository;
            _azureADService = azureADService;
            _requestProcessingManagementService = requestProcessingManagementService;
            _activityLogService = activityLogService;
            _asyncTokenAssignmentRepository = asyncTokenAssignmentRepository;
        }

        /// <summary>
        /// Returns the new user's id, read from the entity after it has been added to the
        /// repository.
        /// </summary>
        public async Task<int> CreateUser(CreateUserRequest createUserRequest)
        {
            // The check uses the organisation named in the request, because the user does not
            // exist yet.
            if(!PermissionsHelper.CanUserOperateUserResource(createUserRequest.PermissionsClaimValue, createUserRequest.OrgId, "CR"))
            {
                throw new AuthorizationException("You are not authroized to create users");
            }

            var subDomain = await _userAuthenticationService.GetOrganisationSafeIdSubdomain(createUserRequest.OrgId);
            // A null or whitespace Username leaves the account without a login name; otherwise the
            // organisation's subdomain is added to form the full name, and that full name is what
            // the reset token and the email use.
            var userNameWithDomain = string.IsNullOrWhiteSpace(createUserRequest.Username) ? null : $"{createUserRequest.Username}@{subDomain}.tokenservice.example";

            // The positional false is passed before the disabled flag; DeleteUser refuses users
            // whose DefaultUser is set.
            var createdUser = new User(
                createUserRequest.FirstName,
                createUserRequest.LastName,
                createUserRequest.Email,
                createUserRequest.MobileNumber,
                createUserRequest.OrgId,
                false,
                createUserRequest.UserDisabled,
                createUserRequest.UseWebWorkflow,
                userNameWithDomain);

            // The user is stored before any reset token is requested for its user name, so a
            // failed add sends no email.
            await _asyncUsersRepository.AddAsync(createdUser);

            //Send Email
            if(!string.IsNullOrWhiteSpace(createUserRequest.Username))
            {
                // The token is appended to the link unencoded, and the link's host and path base
                // come from the request's origin.
                string token = await _userAuthenticationService.GeneratePasswordResetToken(createdUser.UserName);
                EmailMessage forgetPasswordEmail = new();
                string forgetPasswordEmailLink = $"https://{createUserRequest.RequestOriginDomainAndPathBase}/Account/ResetPassword?token=" + token;

                forgetPasswordEmail.Content = $"<!DOCTYPE html><html><p>Dear {createdUser.FirstName},</p>" +
                    $"<p>A user account has been created for you.</p>" +
                   $"<p>The user name for your account is “{userNameWithDomain}”.</p>" +
                   "<p>Before you can sign in, please click the link below to reset the password of this account:</p>" +
                   $@"<p><a href=""{forgetPasswordEmailLink}""><b>Reset Password</b></a></p>" +
                   @"<p>If you have any questions or require assistance, please contact your account manager at Ralmefen Security, or our support team on <a href=""mailto:support@vendor.example"">support@vendor.example</a></p>" +
                   @"<p>Best Regards</p>" +
                   @"<p>Service Team<br>Ralmefen Security<br>Web: <a href=""https://www.vendor.example"">www.vendor.example</a><br>US: 555 010 0100<br>UK: 020 7946 0000</p></html>";

                forgetPasswordEmail.Subject = "SafeID Token Service";

                forgetPasswordEmail.ToAddresses.Add(new EmailAddress() { Address = createdUser.Email, Name = createdUser.FirstName + " " + createdUser.LastName });
                // Sent in the context of the new user's organisation; if sending throws, the user
                // already exists and the id is not returned.
                await _emailService.Send(forgetPasswordEmail, createUserRequest.OrgId);
            }

            return createdUser.UserId;
        }

       /// <summary>
       /// Throws ArgumentException for an unknown user id before the permission check. The check
       /// then uses the stored user's organisation rather than any value from the request, so a
       /// user cannot be edited across organisations.
       /// </summary>
       public async Task EditUser(UserEditRequest userEditRequest)
        {
            var existingUser = await _asyncUsersRepository.GetByIdAsync(userEditRequest.UserId);
            if (existingUser == null)
            {
                throw new ArgumentException("User not found!");
            }

            if(!PermissionsHelper.CanUserOperateUserResource(userEditRequest.PermissionsClaimValue, existingUser.OrgId, "UP"))
            {
                throw new AuthorizationException("You are not authorized to edit users");
            }

            // Saved before the fields are overwritten so the email rule below can tell whether
            // this edit gives the user its first login name.
            var originalUserName = existingUser.UserName;

            existingUser.FirstName = userEditRequest.FirstName;
            existingUser.LastName = userEditRequest.LastName;
            existingUser.Email = userEditRequest.Email;
            existingUser.MobileNumber = userEditRequest.MobileNumber;
            // Only a null Username clears the login name; any other value gets the organisation's
            // subdomain suffix. The subdomain is looked up only in that case.
            existingUser.UserName = userEditRequest.Username == null ? null
                : userEditRequest.Username + "@" + (await _userAuthenticationService.GetOrganisationSafeIdSubdomain(existingUser.OrgId)) + ".tokenservice.example";
            existingUser.UserDisabled = userEditRequest.UserDisabled;
            existingUser.UseWebWorkflow = userEditRequest.UseWebWorkflow;

            await _asyncUsersRepository.UpdateAsync(existingUser);

            //Send Email
            if (string.IsNullOrWhiteSpace(originalUserName) && !string.IsNullOrWhiteSpace(existingUser.UserName))
            {
                var token = await _userAuthenticationService.GeneratePasswordResetToken(existingUser.UserName);
                var forgetPasswordEmail = new EmailMessage();
                var forgetPasswordEmailLink = $"https://{userEditRequest.RequestOriginDomainAndPathBase}/Account/ResetPassword?token=" + token;

                forgetPasswordEmail.Content = $"<!DOCTYPE html><html><p>Dear {existingUser.FirstName},</p>" +
                    $"<p>A user account has been created for you.</p>" +
                    $"<p>The user name for your account is “{existingUser.UserName}”.</p>" +
                    "<p>Before you can sign in, please click the link below to reset the password of this account:</p>" +
                    $@"<p><a href=""{forgetPasswordEmailLink}""><b>Reset Password</b></a></p>" +
                    @"<p>If you have any questions or require assistance, please contact your account manager at Ralmefen Security, or our support team on <a href=""mailto:support@vendor.example"">support@vendor.example</a></p>" +
                    @"<p>Best Regards</p>" +
                    @"<p>Service Team<br>Ralmefen Security<br>Web: <a href=""https://www.vendor.example"">www.vendor.example</a><br>US: 555 010 0100<br>UK: 020 7946 0000</p></html>";

                forgetPasswordEmail.Subject = "SafeID Token Service";

                forgetPasswordEmail.ToAddresses.Add(new EmailAddress() { Address = existingUser.Email, Name = existingUser.FirstName + " " + existingUser.LastName });
                await _emailService.Send(forgetPasswordEmail, existingUser.OrgId);
            }
        }

        /// <summary>
        /// Order of failures: unknown id, then missing permission, then the default user. Only
        /// after all three checks pass is the user removed.
        /// </summary>
        public async Task DeleteUser(UserDeletionRequest userDeletionRequest)
        {
            var user = await _asyncUsersRepository.GetByIdAsync(userDeletionRequest.UserId);
            if (user == null)
            {
                throw new ArgumentException("User not found");
            }

            if(!PermissionsHelper.CanUserOperateUserResource(userDeletionRequest.PermissionsClaimValue, user.OrgId, "DE"))
            {
                throw new AuthorizationException("You are not authorized to delete this User");
            }

            if (user.DefaultUser)
            {
                throw new ArgumentException("The default user cannot be deleted");
            }

            await _asyncUsersRepository.DeleteAsync(user);
        }

        /// <summary>
        /// Checks run in order: directory exists, caller may operate it, no monitor exists yet,
        /// directory is Azure AD. Only then does any remote or local work start.
        /// </summary>
        public async Task CreateUserDeletionSubscription(IdentitySourceCreateUserSubscriptionRequest userSubscriptionRequest)
        {
            IdentitySource? identitySource = await _asyncIdentitySourceRepository.FirstOrDefaultAsync(new IdentitySourceWithUserSubscriptionSpecification(userSubscriptionRequest.IdentitySourceId));
            if (identitySource == null)
            {
                throw new ArgumentException("Directory not found");
            }

            if(!await PermissionsHelper.CanUserOperateResource(userSubscriptionRequest.PermissionsClaimValue, identitySource, "EUS"))
            {
                throw new AuthorizationException("You are not authorized to create enable the User Deletion Monitor for this Directory");
            }

            if (identitySource.UserSubscription != null)
            {
                throw new ArgumentException("A monitor already exists for this Directory");
            }

            // The initial sync runs before the subscription is created, so local records for users
            // already missing from the directory are removed first. Later removals are expected to
            // arrive as notifications.
            if (identitySource is AzureAdIdentitySource azureIdentitySource)
            {
                OnTaskProgress.Invoke(this, new ProgressEventArgs() { Finished = false, Message = "Performing initial sync" });
                await CalculateAndProcessUserDeletions(azureIdentitySource);

                OnTaskProgress.Invoke(this, new ProgressEventArgs() { Finished = false, Message = "Initial sync complete. Creating notification subscription" });
                //Create user deletion subscription with Azure
                AzureAdSubscription sub = await _azureADService.CreateUserSubscription(azureIdentitySource, userSubscriptionRequest.ServerUrl);
                // Writes only the subscription id to the console, not its client state.
                Console.WriteLine("User Sub " + sub.SubscriptionId);

                //Hash secret
                byte[] salt = RandomNumberGenerator.GetBytes(16);
                Rfc2898DeriveBytes hashbytesClass = new Rfc2898DeriveBytes(sub.ClientState, salt, 50, HashAlgorithmName.SHA512);
                byte[] secretHash = hashbytesClass.GetBytes(32);

                azureIdentitySource.UserSubscription = new IdentitySourceUserSubscription() { SubscriptionIdentifier = sub.SubscriptionId, SubscriptionSecretSalt = salt, SubscriptionSecretHash = secretHash};

                // If this update fails, the remote subscription already exists but no local record
                // points to it.
                await _asyncIdentitySourceRepository.UpdateAsync(azureIdentitySource);

                OnTaskProgress.Invoke(this, new ProgressEventArgs() { Finished = true, Message = "User Deletion Monitor enabled" });
            }
            else { throw new NotSupportedException("Only Azure AD directories are supported"); }
        }

        /// <summary>
        /// Performs no permission check of its own and takes an already loaded identity source. The
        /// remote subscription is deleted before the local record is cleared, so a failed remote
        /// call leaves the record in place.
        /// </summary>
        public async Task DeleteUserDeletionSubscription(IdentitySource identitySource)
        {
            if (identitySource.UserSubscription == null)
            {
                throw new ArgumentException("A subscription does not exist for this Directory");
            }

            if (identitySource is AzureAdIdentitySource azureIdentitySource)
            {
                await _azureADService.DeleteSubscription(azureIdentitySource, azureIdentitySource.UserSubscription.SubscriptionIdentifier);
                azureIdentitySource.UserSubscription = null;
                await _asyncIdentitySourceRepository.UpdateAsync(azureIdentitySource);
            }
            else { throw new NotSupportedException("Only Azure AD directories are supported"); }
        }

        /// <summary>
        /// Cancellation is checked before each identifier. A deletion already under way finishes,
        /// and identifiers after the check point are skipped. The console line is written even for
        /// the identifier at which the loop stops.
        /// </summary>
        public async Task ProcessUsersDeletion(AzureUsersDeletionProcessingRequest request, CancellationToken cancellationToken)
        {
            foreach (var uuid in request.UserUuids)
            {
                Console.WriteLine("USER DELETED - " + uuid);

                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                await DeleteAllUserRecordsAssociatedWithIdentitySourceIdentifier(request.OrgId, request.IdentitySourceId, uuid);
            }
        }

        /// <summary>
        /// The order matters: remove the old remote subscription, reset the notification processor,
        /// recompute deletions, then subscribe again. Notifications are therefore not processed
        /// during the full comparison.
        /// </summary>
        public async Task SyncUsers(IdentitySourceSyncUsersRequest identitySourceSyncUsersRequest)
        {
            IdentitySource? identitySource = await _asyncIdentitySourceRepository.FirstOrDefaultAsync(new IdentitySourceWithUserSubscriptionSpecification(identitySourceSyncUsersRequest.IdentitySourceId));
            if (identitySource == null)
            {
                throw new ArgumentException("User deletion subscription not found");
            }

            if(!await PermissionsHelper.CanUserOperateResource(identitySourceSyncUsersRequest.PermissionsClaimValue, identitySource, "SUS"))
            {
                throw new AuthorizationException("You are not authorized to sync User Deletions for this directory");
            }

            if (identitySource is AzureAdIdentitySource azureIdentitySource)
            {
                //Clean up Entra subscriptions/notification
                await _azureADService.DeleteSubscription(azureIdentitySource, azureIdentitySource.UserSubscription.SubscriptionIdentifier);
                OnTaskProgress.Invoke(this, new ProgressEventArgs() { Finished = false, Message = "Entra Subscription removed. Resetting Notification Processor" });

                await _requestProcessingManagementService.ResetProcessor(AzureUsersDeletionProcessingRequest.GetProcessorIdForReset(azureIdentitySource));
                OnTaskProgress.Invoke(this, new ProgressEventArgs() { Finished = false, Message = "Notification Processor Reset. Starting sync" });

                //Calculate deletions
                await CalculateAndProcessUserDeletions(identitySource);

                //Create new subscription/notification
                AzureAdSubscription sub = await _azureADService.CreateUserSubscription(azureIdentitySource, identitySourceSyncUsersRequest.ServerUrl);
                // The existing subscription record is updated in place with the new id, salt and
                // hash instead of being replaced. Notifications carrying the old client state will
                // no longer match.
                azureIdentitySource.UserSubscription.SubscriptionIdentifier = sub.SubscriptionId;

                byte[] salt = RandomNumberGenerator.GetBytes(16);
                Rfc2898DeriveBytes hashbytesClass = new Rfc2898DeriveBytes(sub.ClientState, salt, 50, HashAlgorithmName.SHA512);
                byte[] secretHash = hashbytesClass.GetBytes(32);

                azureIdentitySource.UserSubscription.SubscriptionSecretSalt = salt;
                azureIdentitySource.UserSubscription.SubscriptionSecretHash = secretHash;

                await _asyncIdentitySourceRepository.UpdateAsync(azureIdentitySource);

                OnTaskProgress.Invoke(this, new ProgressEventArgs() { Finished = true, Message = "User Deletion sync complete" });
            }
            else { throw new NotSupportedException("Only Azure AD directories are supported"); }
        }

        /// <summary>
        /// Works as a set difference between identifiers known locally and identifiers currently in
        /// the directory. Each identifier found only locally has its assignments and user records
        /// removed.
        /// </summary>
        private async Task CalculateAndProcessUserDeletions(IdentitySource identitySource)
        {
            if (identitySource is AzureAdIdentitySource azureIdentitySource)
            {
                OnTaskProgress.Invoke(this, new ProgressEventArgs() { Finished = false, Message = "Getting Tenant User List from database" });
                // Local identifiers come from both token assignments and users, so the list may
                // hold duplicates.
                List<string> uuidsInDb = await _tokenAssignmentRepository.GetAllUuidsForIdentitySource(azureIdentitySource.IdentitySourceId);
                uuidsInDb.AddRange(await _userRepository.GetAllUsersUuidByIdentitySourceId(azureIdentitySource.IdentitySourceId));

                OnTaskProgress.Invoke(this, new ProgressEventArgs() { Finished = false, Message = "Getting Tenant User List from Entra" });
                List<string> uuidsInAzure = await _azureADService.GetUuidsForAllUsers(azureIdentitySource);

                OnTaskProgress.Invoke(this, new ProgressEventArgs() { Finished = false, Message = "Calculating User Deletions" });
                // Except yields distinct values of the first list that are absent from the second.
                // For example, local [a, b, a, c] against directory [a, d] gives b and c, each
                // handled once, while d is ignored.
                var deletedUserUuids = uuidsInDb.Except(uuidsInAzure);

                var count = 0;
                foreach (var uuid in deletedUserUuids)
                {
                    count++;
                    // With three deletions the messages read "Removing record 1 of 3" through "3
                    // of 3".
                    OnTaskProgress.Invoke(this, new ProgressEventArgs() { Finished = false, Message = $"Removing record {count} of {deletedUserUuids.Count()}" });
                    await DeleteAllUserRecordsAssociatedWithIdentitySourceIdentifier(azureIdentitySource.OrgId, azureIdentitySource.IdentitySourceId, uuid);
                }
            }
            else { throw new NotSupportedException("Only Azure AD directories are supported"); }
        }

        /// <summary>
        /// First removes every token assignment for the directory user, writing an audit entry for
        /// each. It then removes the user records with that directory identifier in the
        /// organisation's directory.
        /// </summary>
        private async Task DeleteAllUserRecordsAssociatedWithIdentitySourceIdentifier(int orgId, int identitySourceId, string userIdentifier)
        {
            //Clean Each Token Assignment
            var assignments = await _asyncTokenAssignmentRepository.ListAsync(new TokenAssignmentWithTokenByIdentitySourceIdAndUserUuidSpecification(identitySourceId, userIdentifier));
            // Any exception while building or writing the audit entry is swallowed, including a
            // missing Token, so the assignment is still deleted afterwards.
            foreach (var assignment in assignments)
            {
                try
                {
                    var auditMessage = "Token assignment for token " + assignment.Token.SerialNumber + " deleted due to user deletion in directory";
                    if (!string.IsNullOrWhiteSpace(assignment.Upn))
                    {
                        var user = assignment.Upn;
                        if (!string.IsNullOrWhiteSpace(assignment.UserDisplayName))
                        {
                            // With Upn "jdoe" and display name "J Doe", the user part reads "jdoe
                            // (J Doe)"; without a Upn, the shorter message without a user name is
                            // kept.
                            user = user + " (" + assignment.UserDisplayName + ")";
                        }
                        auditMessage = $"Token assignment for token {assignment.Token.SerialNumber} deleted due to the user {user} being removed from the directory ";
                    }

                    // Logged with "SYSTEM" as the actor; the subject is the assignment's Upn when
                    // present, otherwise the raw directory identifier.
                    await _activityLogService.Log(orgId, "SYSTEM", !string.IsNullOrWhiteSpace(assignment.Upn) ? assignment.Upn : userIdentifier, identitySourceId, ServiceType.AdminConsole, auditMessage, ErrorType.Success, ActivityType.UnassignToken);

                }
                catch { }
                await _asyncTokenAssignmentRepository.DeleteAsync(assignment);
            }

            // Runs after all assignments are gone, and also runs when the user had no assignments.
            await _userRepository.DeleteUserByIdentitySourceIdenfier(identitySourceId, userIdentifier);
        }
    }
}
