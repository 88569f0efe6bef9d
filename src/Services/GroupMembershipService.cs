/*
 * Keeps token assignments in step with the membership of Azure AD directory groups that the
 * organisation has subscribed to. The create and sync entry points check the licence and the
 * caller's permission. They then turn the group's current members into added and removed change
 * records and run them through one shared processor. Finally they register a change-notification
 * subscription and store a salted hash of its client state. The processor works out per user
 * whether tokens should be assigned or unassigned, calls the old or new token API, writes audit
 * entries and membership records, and emails admins when tokens run out. Progress is reported
 * through OnTaskProgress at each stage.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Entities.Email;
using ApplicationCore.Enums;
using ApplicationCore.EventArguments;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Specifications;
using System.Security.Cryptography;

namespace ApplicationCore.Services
{
    /// <summary>
    /// Callers that want progress messages must subscribe to OnTaskProgress before calling any of
    /// the public methods.
    /// </summary>
    public class GroupMembershipService : IGroupMembershipService
    {
        private readonly IAsyncRepository<GroupMembershipUpdateSubscription> _asyncGroupMembershipUpdateSubscriptionRepository;
        private readonly IAsyncRepository<IdentitySource> _asyncIdentitySourceRepository;
        private readonly IAzureADService _azureADService;
        private readonly IAsyncRepository<TokenAssignment> _asyncTokenAssignmentRepository;
        /// <summary>
        /// The legacy token service; the processor uses it when the identity source's UseNewApi
        /// flag is false, and _azureAdV2TokenService when it is true.
        /// </summary>
        private readonly IAzureADTokenService _azureADTokenService;
        private readonly IAsyncRepository<TokenProduct> _asyncTokenProductRepository;
        private readonly IOathTokenRepository _oathTokenRepository;
        private readonly IAsyncRepository<TokenBatch> _asyncTokenBatchRepository;
        private readonly IAsyncRepository<Group> _asyncGroupRepository;
        /// <summary>
        /// The generic repository is used only to add member records, while
        /// _identitySourceGroupMemberRepository below is used to list and delete them by group.
        /// </summary>
        private readonly IAsyncRepository<IdentitySourceGroupMember> _asyncIdentitySourceGroupMemberRepository;
        private readonly IIdentitySourceGroupMemberRepository _identitySourceGroupMemberRepository;
        private readonly IRequestProcessingManagementService _requestProcessingManagementService;
        private readonly IActivityLogService _activityLogService;
        private readonly IAsyncRepository<Contact> _asyncContactRepository;
        private readonly IEmailService _emailService;
        private readonly IAzureAdV2TokenService _azureAdV2TokenService;
        private readonly ILicenseService _licenseService;

        /// <summary>
        /// Starting with an empty handler means Invoke never hits a null delegate, even when nobody
        /// has subscribed.
        /// </summary>
        public event EventHandler<ProgressEventArgs> OnTaskProgress = (a, b) => { };

        public GroupMembershipService(IAsyncRepository<GroupMembershipUpdateSubscription> asyncGroupMembershipUpdateSubscriptionRepository,
            IAsyncRepository<IdentitySource> asyncIdentitySourceRepository,
            IAzureADService azureADService,
            IAsyncRepository<TokenAssignment> asyncTokenAssignmentRepository,
            IAzureADTokenService azureADTokenService,
            IAsyncRepository<TokenProduct> asyncTokenProductRepository,
            IOathTokenRepository oathTokenRepository,
            IAsyncRepository<TokenBatch> asyncTokenBatchRepository,
            IAsyncRepository<Group> asyncGroupRepository,
            IAsyncRepository<IdentitySourceGroupMember> asyncIdentitySourceGroupMemberRepository,
            IIdentitySourceGroupMemberRepository identitySourceGroupMemberRepository,
            IRequestProcessingManagementService requestProcessingManagementService,
            IActivityLogService activityLogService,
            IAsyncRepository<Contact> asyncContactRepository,
            IEmailService emailService,
            IAzureAdV2TokenService azureAdV2TokenService,
            ILicenseService licenseService)
        {
            _asyncGroupMembershipUpdateSubscriptionRepository = asyncGroupMembershipUpdateSubscriptionRepository;
            _asyncIdentitySourceRepository = asyncIdentitySourceRepository;
            _azureADService = azureADService;
            _asyncTokenAssignmentRepository = asyncTokenAssignmentRepository;
            _azureADTokenService = azureADTokenService;
            _asyncTokenProductRepository = asyncTokenProductRepository;
            _oathTokenRepository = oathTokenRepository;
            _asyncTokenBatchRepository = asyncTokenBatchRepository;
            _asyncGroupRepository = asyncGroupRepository;
            _asyncIdentitySourceGroupMemberRepository = asyncIdentitySourceGroupMemberRepository;
            _identitySourceGroupMemberRepository = identitySourceGroupMemberRepository;
            _requestProcessingManagementService = requestProcessingManagementService;
            _activityLogService = activityLogService;
            _asyncContactRepository = asyncContactRepository;
            _emailService = emailService;
            _azureAdV2TokenService = azureAdV2TokenService;
            _licenseService = licenseService;

            // Re-raises progress events from the legacy token service with this service as the
            // sender, so subscribers see one stream. The V2 token service's events are not
            // subscribed here.
            _azureADTokenService.OnTaskProgress += (o, e) => { OnTaskProgress.Invoke(this, e); };
        }


        /// <summary>
        /// Control runs in this order: licence, group, permission, duplicate check, member fetch,
        /// local subscription save, initial processing, remote subscription, then secret hash
        /// update. A failure partway leaves the earlier steps in place.
        /// </summary>
        public async Task CreateGroupMembershipUpdateSubscription(IdentitySourceCreateGroupMemberSyncRequest identitySourceCreateGroupMemberSyncRequest)
        {
            // The licence type follows the request's ServiceType: AdminConsole maps to
            // CustomerAdministrationConsole and anything else to
            // TokenServiceAdministrationConsole. Too few licences ends the call quietly with a
            // Finished progress event rather than an exception.
            if (!await _licenseService.DoesOrganisationHaveEnoughLicenses(identitySourceCreateGroupMemberSyncRequest.OrgId, identitySourceCreateGroupMemberSyncRequest.ServiceType == ServiceType.AdminConsole ? LicenseType.CustomerAdministrationConsole : LicenseType.TokenServiceAdministrationConsole, false, false))
            {
                OnTaskProgress.Invoke(this, new ProgressEventArgs() { Finished = true, Message = $"Your Organisation does not have enough licenses to complete this action" });
                return;
            }

            var group = await _asyncGroupRepository.GetByIdAsync(identitySourceCreateGroupMemberSyncRequest.GroupId);
            if (group == null)
                throw new ArgumentException("Directory Group not found");

            // The permission check takes the caller's claim value, the loaded group and the code
            // string shown. A refusal throws AuthorizationException before anything is written.
            if (!await PermissionsHelper.CanUserOperateResource(identitySourceCreateGroupMemberSyncRequest.PermissionsClaimValue, group, "ETS"))
            {
                throw new AuthorizationException("You do not have permission to enable the sync for this Directory group");
            }

            // Refuses a second subscription for the same group by testing a specification built
            // from the group's id.
            if (await _asyncGroupMembershipUpdateSubscriptionRepository.AnyAsync(new GroupMembershipUpdateSubscriptionByIdentitySourceIdAndGroupIdSpecification(group.GroupId)))
                throw new ArgumentException("A subscription already exists for this Directory group");

            var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(group.IdentitySourceId);
            // Only Azure AD identity sources are handled. Any other type, or a null lookup result,
            // falls through to NotSupportedException.
            if(identitySource is AzureAdIdentitySource azureAdIdentitySource)
            {
                OnTaskProgress.Invoke(this, new ProgressEventArgs() { Finished = false, Message = $"Getting group member list" });

                // Returns the user identifiers of the group's members from the directory; these
                // identifiers are what the processor later uses as UUIDs.
                var groupMembers = await _azureADService.GetGroupMembers(azureAdIdentitySource, group.ExternalId);

                OnTaskProgress.Invoke(this, new ProgressEventArgs() { Finished = false, Message = $"{groupMembers.Count()} Members found" });


                var groupMembershipUpdateSubscription = new GroupMembershipUpdateSubscription()
                {
                    IdentitySourceId = group.IdentitySourceId,
                    OrgId = azureAdIdentitySource.OrgId,
                    GroupIdentifier = group.ExternalId,
                    Group = group
                };

                // The subscription is saved before processing. The processor loads the
                // subscriptions for the identity source and resolves group names from them, so
                // this group must already be among them.
                await _asyncGroupMembershipUpdateSubscriptionRepository.AddAsync(groupMembershipUpdateSubscription);
           
                var identitySourceGroupMemberChanges = new List<IdentitySourceGroupMemberChange>();

                // For an initial sync every current member is treated as newly added. For example,
                // a group of three members yields three Added changes and no removals.
                foreach(var groupMember in groupMembers)
                    identitySourceGroupMemberChanges.Add(new IdentitySourceGroupMemberChange() { ChangeType = IdentitySourceGroupMembershipChangeType.Added, GroupId = groupMembershipUpdateSubscription.GroupId, UserIdentifier = groupMember });

                
                // The subscription is saved before processing. The processor loads the
                // subscriptions for the identity source and resolves group names from them, so
                // this group must already be among them.
                await ProcessAzureGroupMembershipChanges(azureAdIdentitySource, identitySourceGroupMemberChanges);

                OnTaskProgress.Invoke(this, new ProgressEventArgs() { Finished = false, Message = $"Finished processing members. Enabling subscription" });

                // The remote change-notification subscription is only created after the existing
                // members have been processed. The ServerUrl from the request is handed to the
                // directory service along with the group's external id.
                var azureAdSubscription = await _azureADService.CreateGroupMemberChangeSubscription(azureAdIdentitySource, identitySourceCreateGroupMemberSyncRequest.ServerUrl, group.ExternalId);
                
                groupMembershipUpdateSubscription.IdentitySourceSubscriptionIdentifier = azureAdSubscription.SubscriptionId;

                // Derives a 32-byte PBKDF2 hash with HMAC-SHA512 over the returned client state,
                // using a fresh 16-byte random salt and 50 iterations. Only the salt and the hash
                // are stored, not the client state itself.
                var identitySourceSubscriptionSecretSalt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
                var pbkdf2 = new Rfc2898DeriveBytes(azureAdSubscription.ClientState, identitySourceSubscriptionSecretSalt, 50, HashAlgorithmName.SHA512);

                groupMembershipUpdateSubscription.IdentitySourceSubscriptionSecretSalt = identitySourceSubscriptionSecretSalt;
                groupMembershipUpdateSubscription.IdentitySourceSubscriptionSecretHash = pbkdf2.GetBytes(32);

                // The second save records the remote subscription id and the secret hash on the
                // row created earlier.
                await _asyncGroupMembershipUpdateSubscriptionRepository.UpdateAsync(groupMembershipUpdateSubscription);
                OnTaskProgress.Invoke(this, new ProgressEventArgs() { Finished = true, Message = $"Subscription Enabled" });
            }
            else
                throw new NotSupportedException();
        }

        /// <summary>
        /// The subscription is fetched by the group id, which this service uses as the
        /// subscription's key throughout.
        /// </summary>
        public async Task DeleteGroupMembershipUpdateSubscription(int groupId)
        {
            var subscription = await _asyncGroupMembershipUpdateSubscriptionRepository.GetByIdAsync(groupId);
            if (subscription == null)
                throw new ArgumentException("Subscription not found");

            // The cast throws InvalidCastException if the stored identity source is not an Azure
            // AD one.
            var azureIdentitySource = (AzureAdIdentitySource)await _asyncIdentitySourceRepository.GetByIdAsync(subscription.IdentitySourceId);

            // The remote subscription is deleted first. If that call throws, the local row is
            // kept.
            await _azureADService.DeleteSubscription(azureIdentitySource, subscription.IdentitySourceSubscriptionIdentifier);
                        
            await _asyncGroupMembershipUpdateSubscriptionRepository.DeleteAsync(subscription);
        }

        /// <summary>
        /// Entry point for queued change-processing requests. It unpacks the identity source and
        /// change list and hands them to the shared processor.
        /// </summary>
        public async Task ProcessAzureGroupMembershipChanges(AzureGroupMembershipChangeProcessingRequest changeProcessingRequest, CancellationToken cancellationToken)
        {
            await ProcessAzureGroupMembershipChanges(changeProcessingRequest.AzureAdIdentitySource, changeProcessingRequest.MemberChanges);
        }

        /// <summary>
        /// Rebuilds a group's token state from scratch. It drops the remote subscription, resets
        /// the notification processor, diffs the directory against the stored members, processes
        /// the diff, and then creates a new remote subscription with a new secret hash. If a step
        /// after the deletion fails, the group is left without a remote subscription.
        /// </summary>
        public async Task SyncGroupSubscriptionMembers(IdentitySourceGroupMemberSyncRequest identitySourceGroupMemberSyncRequest)
        {
            // Uses the same licence rule and quiet early return as subscription creation.
            if (!await _licenseService.DoesOrganisationHaveEnoughLicenses(identitySourceGroupMemberSyncRequest.OrgId, identitySourceGroupMemberSyncRequest.ServiceType == ServiceType.AdminConsole ? LicenseType.CustomerAdministrationConsole : LicenseType.TokenServiceAdministrationConsole, false, false))
            {
                OnTaskProgress.Invoke(this, new ProgressEventArgs() { Finished = true, Message = $"Your Organisation does not have enough licenses to complete this action" });
                return;
            }

            var group = await _asyncGroupRepository.GetByIdAsync(identitySourceGroupMemberSyncRequest.GroupId);
            if (group == null)
                throw new ArgumentException("Group not found");

            
            // The permission check here uses a different code string from the one used when
            // creating the subscription.
            if (!await PermissionsHelper.CanUserOperateResource(identitySourceGroupMemberSyncRequest.PermissionsClaimValue, group, "STK"))
            {
                throw new AuthorizationException("Your are now allowed to sync group membership tokens for this group");
            }

            // The subscription is looked up by the group id, matching how it was keyed on
            // creation.
            var subscription = await _asyncGroupMembershipUpdateSubscriptionRepository.GetByIdAsync(identitySourceGroupMemberSyncRequest.GroupId);
            if (subscription == null)
                throw new ArgumentException("Suscription not found");

            var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(subscription.IdentitySourceId);
            // A non-Azure identity source makes this cast throw InvalidCastException before any
            // remote call.
            var azureIdentitySource = (AzureAdIdentitySource)identitySource;

            await _azureADService.DeleteSubscription(azureIdentitySource, subscription.IdentitySourceSubscriptionIdentifier);

            OnTaskProgress.Invoke(this, new ProgressEventArgs() { Finished = false, Message = $"Subscription disabled. Resetting Notification Processor" });

            //Stop the processor for the group to prevent any deadlocks while deleteing group memberships and tokens
            await _requestProcessingManagementService.ResetProcessor(AzureGroupMembershipChangeProcessingRequest.GetProcessorIdForReset(azureIdentitySource));

            OnTaskProgress.Invoke(this, new ProgressEventArgs() { Finished = false, Message = $"Notification Processor Reset. Starting sync" });

            // The change list is computed only after the processor reset, so notifications that
            // arrive during the sync are not processed against the same rows.
            var memberChanges = await GenereateAzureIdentityGroupMembershipChanges(identitySourceGroupMemberSyncRequest.GroupId);     

            await ProcessAzureGroupMembershipChanges(azureIdentitySource, memberChanges);

            OnTaskProgress.Invoke(this, new ProgressEventArgs() { Finished = false, Message = $"Finished processing membership changes. Enabling subscription" });

            // Re-subscribes using the stored GroupIdentifier and the ServerUrl from this request.
            // The new subscription id and freshly salted hash replace the old values.
            var azureAdSubscription = await _azureADService.CreateGroupMemberChangeSubscription(azureIdentitySource, identitySourceGroupMemberSyncRequest.ServerUrl, subscription.GroupIdentifier);

            subscription.IdentitySourceSubscriptionIdentifier = azureAdSubscription.SubscriptionId;

            var identitySourceSubscriptionSecretSalt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
            var pbkdf2 = new Rfc2898DeriveBytes(azureAdSubscription.ClientState, identitySourceSubscriptionSecretSalt, 50, HashAlgorithmName.SHA512);

            subscription.IdentitySourceSubscriptionSecretSalt = identitySourceSubscriptionSecretSalt;
            subscription.IdentitySourceSubscriptionSecretHash = pbkdf2.GetBytes(32);

            await _asyncGroupMembershipUpdateSubscriptionRepository.UpdateAsync(subscription);
            OnTaskProgress.Invoke(this, new ProgressEventArgs() { Finished = true, Message = $"Sync complete" });
        }

        /// <summary>
        /// Diffs the directory against the stored member records. Every current directory member
        /// becomes an Added change, and every stored record missing from the directory becomes a
        /// Removed change. For example, directory [u1, u2] and records [u2, u3] give Added u1,
        /// Added u2 and Removed u3.
        /// </summary>
        private async Task<List<IdentitySourceGroupMemberChange>> GenereateAzureIdentityGroupMembershipChanges(int groupId)
        {
            var subscription = await _asyncGroupMembershipUpdateSubscriptionRepository.GetByIdAsync(groupId);
            if (subscription == null)
                throw new ArgumentException("Subcription does not exist!");

            // Throws InvalidCastException if the identity source is not Azure AD.
            var azureIdentitySource = (AzureAdIdentitySource)await _asyncIdentitySourceRepository.GetByIdAsync(subscription.IdentitySourceId);

            OnTaskProgress.Invoke(this, new ProgressEventArgs() { Finished = false, Message = $"Getting group member list from Entra" });

            // Members that already have records are still emitted as Added. The processor skips
            // issuing them a token when they already hold an activated assignment.
            var members = await _azureADService.GetGroupMembers(azureIdentitySource, subscription.GroupIdentifier);

            OnTaskProgress.Invoke(this, new ProgressEventArgs() { Finished = false, Message = $"Getting group member records from database" });

            var memberRecords = await _identitySourceGroupMemberRepository.GetGroupMembers(groupId);

            var identitySourceGroupMemberChanges = new List<IdentitySourceGroupMemberChange>();
            foreach (var member in members)
                identitySourceGroupMemberChanges.Add(new IdentitySourceGroupMemberChange() { ChangeType = IdentitySourceGroupMembershipChangeType.Added, GroupId = groupId, UserIdentifier = member });

            // Except is a set difference, so duplicate stored identifiers produce a single Removed
            // change.
            var removedMembers = memberRecords.Except(members);
            foreach (var removedMember in removedMembers)
                identitySourceGroupMemberChanges.Add(new IdentitySourceGroupMemberChange() { ChangeType = IdentitySourceGroupMembershipChangeType.Removed, GroupId = groupId, UserIdentifier = removedMember });


            OnTaskProgress.Invoke(this, new ProgressEventArgs() { Finished = false, Message = $"Membership changes calculated" });

            return identitySourceGroupMemberChanges;
        }

        /// <summary>
        /// Shared processor for change lists from initial creation, full sync and queued
        /// notifications. It classifies each distinct user and removes tokens from users who are in
        /// no subscribed group. It then clears membership rows for removals, pairs new members with
        /// free TOTP tokens, assigns them through the old or new API, audits the results, and
        /// records added members. The cancellation token is checked between users and before the
        /// bulk steps.
        /// </summary>
        private async Task ProcessAzureGroupMembershipChanges(AzureAdIdentitySource azureAdIdentitySource, List<IdentitySourceGroupMemberChange> memberChanges, CancellationToken? cancellationToken = default)
        {
            // The only exception handled at this level is OperationCanceledException, which ends
            // processing silently with the work done so far kept. Any other exception propagates
            // to the caller.
            try
            {
                // The licence check always uses CustomerAdministrationConsole regardless of
                // service type. A failure returns silently, with no progress event and no changes
                // made.
                if (!await _licenseService.DoesOrganisationHaveEnoughLicenses(azureAdIdentitySource.OrgId, LicenseType.CustomerAdministrationConsole, false, false))
                {
                    return;
                }

                // All token products and batches are loaded once here, so the per-token lookups
                // further down run in memory.
                var tokenProducts = await _asyncTokenProductRepository.ListAllAsync();
                var tokenBatches = await _asyncTokenBatchRepository.ListAllAsync();
                // These are all subscriptions under this identity source with their groups loaded.
                // They decide whether a user is still in any managed group and supply group names
                // for audit messages.
                var groupMembershipUpdateSubscriptions = await _asyncGroupMembershipUpdateSubscriptionRepository.ListAsync(new GroupMembershipUpdateSubscriptionWithGroupByIdentitySourceIdSpecification(azureAdIdentitySource.IdentitySourceId));

                OnTaskProgress.Invoke(this, new ProgressEventArgs() { Finished = false, Message = $"Getting group member details. Preparing for sync" });

                // Maps each changed user's identifier to its directory record, including its Upn,
                // Id, DisplayName and current GroupIds. Users the directory no longer returns are
                // absent, and several branches below rely on that absence.
                var azureUserByUuidMap = await _azureADService.GetAzureAdUserGrVByUuid(azureAdIdentitySource, memberChanges.Select(x => x.UserIdentifier).ToList());
                // Filled as requests are built. Assignment results come back keyed by UPN, and
                // this map turns them back into UUIDs to find the matching change.
                var azureUserUuidByUpnMap = new Dictionary<string, string>();


                // Always equals the number of entries in tokenAssignmentRequests, and is the
                // number of free tokens asked for later.
                var tokensRequired = 0;
                var tokenAssignmentRequests = new List<BulkTokenRequest>();
                var tokenUnassignmentRequests = new List<BulkTokenRequest>();


                // The message counts only Removed changes, although the loop below handles both
                // kinds.
                OnTaskProgress.Invoke(this, new ProgressEventArgs() { Finished = false, Message = $"Processing {memberChanges.Count(x => x.ChangeType == IdentitySourceGroupMembershipChangeType.Removed)} member removals" });


                // Distinct makes each user handled once, even when several changes name them, for
                // example an add to one group and a removal from another.
                foreach (var uuid in memberChanges.Select(x => x.UserIdentifier).Distinct())
                {
                    // Cancellation throws OperationCanceledException here, and the outer catch
                    // swallows it.
                    if (cancellationToken != null)
                        cancellationToken.Value.ThrowIfCancellationRequested();

                    // Loads the user's existing assignments under this identity source together
                    // with their tokens. The unassignment audit later reads Token.SerialNumber
                    // from them.
                    var tokenAssignments = await _asyncTokenAssignmentRepository.ListAsync(new TokenAssignmentWithTokenByIdentitySourceIdAndUserUuidSpecification(azureAdIdentitySource.IdentitySourceId, uuid));
                    var changes = memberChanges.Where(x => x.UserIdentifier == uuid);

                    // Conflicting Added and Removed changes for one user are reduced to a single
                    // kind using the user's current groups. For example, with Added for group A
                    // and Removed for group B, if the directory still lists A among a
                    // subscription's identifiers, only the addition is kept. A user with both
                    // kinds but no directory record is skipped entirely.
                    if (changes.Any(x => x.ChangeType == IdentitySourceGroupMembershipChangeType.Added))
                    {

                        if (changes.Any(x => x.ChangeType == IdentitySourceGroupMembershipChangeType.Removed))
                        {

                            if (!azureUserByUuidMap.TryGetValue(uuid, out var azureUser))
                                continue;


                            //if the user is no longer in any of the groups we manage, treat the change as a removal
                            if (!azureUser.GroupIds.Any(x => groupMembershipUpdateSubscriptions.Any(y => y.GroupIdentifier == x)))
                                changes = changes.Where(x => x.ChangeType == IdentitySourceGroupMembershipChangeType.Removed).ToList();
                            else
                                changes = changes.Where(x => x.ChangeType == IdentitySourceGroupMembershipChangeType.Added).ToList();
                        }
                    }

                    // An added user gets a new request only if none of their assignments is
                    // activated and the directory returned a record for them. An inactive existing
                    // assignment does not stop a new request.
                    if (changes.Any(x => x.ChangeType == IdentitySourceGroupMembershipChangeType.Added))
                    {
                        // member was added, check tokens and assign new one
                        if (tokenAssignments.Any(x => x.Activated == true))
                            continue;

                        if (!azureUserByUuidMap.TryGetValue(uuid, out var azureUser))
                            continue;

                        // Requests carry no token yet; they are filled in order from the free
                        // tokens fetched after the removal phase.
                        tokensRequired++;
                        tokenAssignmentRequests.Add(new BulkTokenRequest()
                        {
                            RequestId = Guid.NewGuid().ToString(),
                            Upn = azureUser.Upn,
                            UUID = azureUser.Id,
                            
                        });

                        // TryAdd keeps the first UUID seen for a UPN and ignores repeats instead
                        // of throwing.
                        azureUserUuidByUpnMap.TryAdd(azureUser.Upn, azureUser.Id);
                    }

                    // Removal acts only when the user has assignments. Users who are still in the
                    // directory and still in some managed group keep their tokens.
                    if (changes.Any(x => x.ChangeType == IdentitySourceGroupMembershipChangeType.Removed) && tokenAssignments.Any())
                    {
                        // One unassignment request is queued per assignment, so a user with two
                        // tokens appears twice. The bulk call below then receives their UPN twice.
                        if (azureUserByUuidMap.TryGetValue(uuid, out var azureUser))
                        {

                            //only unassign tokens when the user is no longer in any of the groups we manage
                            if (!azureUser.GroupIds.Any(x => groupMembershipUpdateSubscriptions.Any(y => y.GroupIdentifier == x)))
                            {

                                foreach (var tokenAssignment in tokenAssignments)
                                {
                                    azureUserUuidByUpnMap.TryAdd(azureUser.Upn, azureUser.Id);

                                    tokenUnassignmentRequests.Add(new BulkTokenRequest()
                                    {
                                        TokenAssignment = tokenAssignment,
                                        RequestId = Guid.NewGuid().ToString(),
                                        Upn = azureUser.Upn,
                                        UUID = azureUser.Id,
                                    });
                                }
                            }
                        }
                        else
                        {
                            //no longer user in Entra, confirm that token assignment is removed...
                            foreach (var tokenAssignment in tokenAssignments)
                            {
                                try
                                {
                                    // This branch covers users the directory no longer returns:
                                    // their assignment rows are deleted locally without calling
                                    // either token service. A failing delete is ignored and the
                                    // loop moves on.
                                    await _asyncTokenAssignmentRepository.DeleteAsync(tokenAssignment);
                                }
                                catch //token assignment no longer in setup...
                                {
                                }
                            }
                        }

                    }
                }


                // The bulk unassign goes by UPN through the old or new token service according to
                // UseNewApi. It runs before any local assignment rows are deleted.
                if (tokenUnassignmentRequests.Count > 0)
                {
                    if (cancellationToken != null)
                        cancellationToken.Value.ThrowIfCancellationRequested();

                    //unassign tokens
                    if (!azureAdIdentitySource.UseNewApi)
                        await _azureADTokenService.BulkUnassignAllUserTokens(azureAdIdentitySource, tokenUnassignmentRequests.Select(x => x.Upn).ToList(), "SYSTEM", null);
                    else
                        await _azureAdV2TokenService.BulkUnassignAllUserTokens(azureAdIdentitySource, tokenUnassignmentRequests.Select(x => x.Upn).ToList());

                    foreach (var tokenUnassignmentRequest in tokenUnassignmentRequests)
                    {
                        try
                        {
                            // First finds a Removed change for this user, and Single then needs
                            // exactly one loaded subscription with that group id. Either failing
                            // throws, which skips only the audit entry because of the catch.
                            var memberChange = memberChanges.First(x => x.UserIdentifier == tokenUnassignmentRequest.UUID && x.ChangeType == IdentitySourceGroupMembershipChangeType.Removed);

                            await _activityLogService.Log(azureAdIdentitySource.OrgId, "SYSTEM", tokenUnassignmentRequest.Upn, azureAdIdentitySource.IdentitySourceId, ServiceType.AdminConsole, $"Token {tokenUnassignmentRequest.TokenAssignment.Token.SerialNumber} was unassigned from user {tokenUnassignmentRequest.Upn} due to user being removed from group ({groupMembershipUpdateSubscriptions.Single(x => x.GroupId == memberChange.GroupId).Group.Name})", ErrorType.Success, ActivityType.UnassignToken);
                        }
                        catch { }

                        try
                        {
                            // The local row is deleted even if the audit step above failed. A
                            // delete error is ignored.
                            await _asyncTokenAssignmentRepository.DeleteAsync(tokenUnassignmentRequest.TokenAssignment);
                        }
                        catch //token assignment no longer in setup...
                        {
                        }
                    }
                }

                //get any removed identity source group members that didn't have tokens assigned and remove them from membership table...
                foreach (var memberChange in memberChanges.Where(x => x.ChangeType == IdentitySourceGroupMembershipChangeType.Removed)) {
                    try
                    {
                        // Every removal drops the member row, whether or not tokens were
                        // unassigned, so a member who kept tokens through another group still
                        // loses this group's row.
                        await _identitySourceGroupMemberRepository.DeleteIdentitySourceGroupMember(memberChange.GroupId, memberChange.UserIdentifier);
                    }
                    catch { }
                }

                
                OnTaskProgress.Invoke(this, new ProgressEventArgs() { Finished = false, Message = $"Processing {memberChanges.Count(x => x.ChangeType == IdentitySourceGroupMembershipChangeType.Added)} members" });

                // This is the last cancellation point before tokens are reserved and assigned.
                if (cancellationToken != null)
                    cancellationToken.Value.ThrowIfCancellationRequested();

                // Asks for up to tokensRequired free tokens belonging to the organisation and
                // identity source. Only OATH OTP products using TOTP with SHA1 count; the &&
                // checks the product type before either cast is evaluated.
                var currentTokens = await _oathTokenRepository.GetUnassignedOathTokens(azureAdIdentitySource.OrgId, tokenProducts.Where(x => x.TokenProductType == TokenProductType.OathOtpToken && ((OathOtpTokenProduct)x).Algorithm == "TOTP" && ((OathOtpTokenProduct)x).HmacHash == "SHA1").Select(x => x.TokenProductId).ToList(), azureAdIdentitySource.IdentitySourceId, tokensRequired);

                // Pairs the i-th token with the i-th request. When fewer tokens come back than
                // were requested, the trailing requests keep a null OathOtpToken. For example,
                // five requests with three tokens leave requests 3 and 4 empty.
                for (var i = 0; i < currentTokens.Count(); i++)
                {
                    if (cancellationToken != null)
                        cancellationToken.Value.ThrowIfCancellationRequested();

                    var request = tokenAssignmentRequests[i];
                    var currentToken = currentTokens[i];

                    request.OathOtpToken = currentToken;
                    request.SerialNumber = currentToken.SerialNumber;
                    request.TokenProductId = currentToken.TokenProductId;
                    // Single throws if the token's product id is not among the loaded products,
                    // and that exception is not caught here.
                    request.OathOtpToken.TokenProduct = tokenProducts.Single(x => x.TokenProductId == currentToken.TokenProductId);

                    // The batch is the first one for the same product whose serial range contains
                    // the token's serial, inclusive at both ends, or null if none does. The serial
                    // must parse as a long or long.Parse throws FormatException, which also
                    // escapes the method.
                    request.TokenBatch =  tokenBatches.FirstOrDefault(x => x.TokenProductId == currentToken.TokenProductId && x.StartSerialNumber <= long.Parse(currentToken.SerialNumber) && x.EndSerialNumber >= long.Parse(currentToken.SerialNumber));
                }

                // Any request left without a token triggers one email to each admin contact of the
                // organisation who receives alerts. A failed send for one contact is ignored and
                // the rest are still tried.
                if (tokenAssignmentRequests.Any(x => x.OathOtpToken == null))
                {
                    var contacts = await _asyncContactRepository.ListAsync(new ContactByOrgIdAndRoleAndRecieveAlertsSpecification(azureAdIdentitySource.OrgId, ContactRole.Admin, true));

                    foreach (var contact in contacts)
                    {
                        try
                        {

                            // The message names the identity source in both the body and the
                            // subject. The contact's first name is inserted into the HTML as it
                            // stands.
                            var message = new EmailMessage
                            {
                                Content = "<!DOCTYPE html><html><p>Dear " + contact.FirstName + ",</p>" +
                                    "<p>The SafeID Token Service was unable to assign tokens to all new group members for directory " + azureAdIdentitySource.IdentitySourceName + " as there are no unassigned tokens remaining in your Organisations' Token Stores" + "</p>" +
                                    "<p>If you have any questions or require assistance, please contact your account manager at Ralmefen Security, or our support team on <a href=\"mailto:support@ralmefensecurity.example\">support@ralmefensecurity.example</a></p><p>Best Regards</p>" +
                                    "<p>Service Team" +
                                    "<br>Ralmefen Security" +
                                    "<br>Web: <a href=\"www.ralmefensecurity.example\">www.ralmefensecurity.example</a>" +
                                    "<br>US: 555 010 0100" +
                                    "<br>UK: 020 7946 0000</p></html>",
                                Subject = "SafeID Token Service - " + azureAdIdentitySource.IdentitySourceName + " Group monitor unable to assign tokens ",
                            };

                            message.ToAddresses.Add(new EmailAddress()
                            {
                                Address = contact.EmailAddress,
                                Name = contact.FirstName + " " + contact.LastName
                            });

                            // Sent on behalf of the organisation id, once per contact, with that
                            // contact as the only recipient.
                            await _emailService.Send(message, azureAdIdentitySource.OrgId);
                        }
                        catch (Exception) { }
                    }
                }

                // Only requests that received a token are sent. The same filtered list is built
                // again for whichever API UseNewApi selects.
                if (tokenAssignmentRequests.Where(x => x.OathOtpToken != null).Any())
                {
                    List<BulkTokenActionResult> bulkAssignmentResults;
                    if (!azureAdIdentitySource.UseNewApi)
                        bulkAssignmentResults = await _azureADTokenService.AssignTokens(azureAdIdentitySource, tokenAssignmentRequests.Where(x => x.OathOtpToken != null).ToList(), true, "SYSTEM", null);
                    else
                        bulkAssignmentResults = await _azureAdV2TokenService.AssignTokens(azureAdIdentitySource, tokenAssignmentRequests.Where(x => x.OathOtpToken != null).ToList(), true);

                    // This selects results that either succeeded or were assigned but failed to
                    // activate. Both kinds get an assignment row; the activation failure also gets
                    // a second audit entry.
                    foreach (var activationAndUploadResult in bulkAssignmentResults.Where(x => x.ActivationError || x.Error == null))
                    {
                        try
                        {
                            //audit token assignments

                            try
                            {
                                // The result's UPN maps back to a UUID and then to an Added
                                // change. A missing UPN or group makes the audit step throw, which
                                // is caught, and the assignment row is still written below.
                                var memberChange = memberChanges.First(x => x.UserIdentifier == azureUserUuidByUpnMap[activationAndUploadResult.Upn] && x.ChangeType == IdentitySourceGroupMembershipChangeType.Added);
                                await _activityLogService.Log(azureAdIdentitySource.OrgId, "SYSTEM", activationAndUploadResult.Upn, azureAdIdentitySource.IdentitySourceId, ServiceType.AdminConsole, $"Token {activationAndUploadResult.SerialNumber} was assigned to user {activationAndUploadResult.Upn} due to user being added to group ({groupMembershipUpdateSubscriptions.Single(x => x.GroupId == memberChange.GroupId).Group.Name})", ErrorType.Success, ActivityType.AssignToken);

                                if (activationAndUploadResult.ActivationError)
                                {
                                    await _activityLogService.Log(azureAdIdentitySource.OrgId, "SYSTEM", activationAndUploadResult.Upn, azureAdIdentitySource.IdentitySourceId, ServiceType.AdminConsole, $"Token {activationAndUploadResult.SerialNumber} failed to activate for user {activationAndUploadResult.Upn}. This activation was triggered as the user was added to the {groupMembershipUpdateSubscriptions.Single(x => x.GroupId == memberChange.GroupId).Group.Name} group. Error: {activationAndUploadResult.Warning}", ErrorType.UnknownErrorType, ActivityType.ActivateToken);

                                }
                            }
                            catch { }

                            // Activated is stored as the inverse of ActivationError, so a failed
                            // activation leaves an inactive assignment. A later add for the same
                            // user can then issue another token. UPN and display name are stored
                            // only when the identity source's flags allow it.
                            await _asyncTokenAssignmentRepository.AddAsync(new TokenAssignment()
                            {
                                IdentitySourceId = azureAdIdentitySource.IdentitySourceId,
                                TokenId = activationAndUploadResult.TokenId.Value,
                                IdentitySourceUserUuid = activationAndUploadResult.UUID,
                                Activated = !activationAndUploadResult.ActivationError,
                                OrgId = azureAdIdentitySource.OrgId,
                                TokenProductType = TokenProductType.OathOtpToken,
                                AlternativeAssignmentProcess = false,
                                Upn = azureAdIdentitySource.StoreTokenAssignmentUpn ? activationAndUploadResult.Upn : null,
                                UserDisplayName = azureAdIdentitySource.StoreTokenAssignmentUserDisplayName ? azureUserByUuidMap[activationAndUploadResult.UUID].DisplayName : null
                            });
                        }
                        catch (Exception) { }
                    }


                    // Results with a non-blank Error only get an audit entry; no assignment row is
                    // written for them.
                    foreach (var activationAndUploadResult in bulkAssignmentResults.Where(x => !String.IsNullOrWhiteSpace(x.Error)))
                    {
                        //audit token assignments

                        try
                        {
                            var memberChange = memberChanges.First(x => x.UserIdentifier == azureUserUuidByUpnMap[activationAndUploadResult.Upn] && x.ChangeType == IdentitySourceGroupMembershipChangeType.Added);
                            await _activityLogService.Log(azureAdIdentitySource.OrgId, "SYSTEM", activationAndUploadResult.Upn, azureAdIdentitySource.IdentitySourceId, ServiceType.AdminConsole, $"Token {activationAndUploadResult.SerialNumber} was assignent to user {activationAndUploadResult.Upn}. This assignment was triggered as the user was added to {groupMembershipUpdateSubscriptions.Single(x => x.GroupId == memberChange.GroupId).Group.Name} group. Error: {activationAndUploadResult.Error}", ErrorType.UnknownErrorType, ActivityType.AssignToken);
                        }
                        catch { }
                    }
                }

                // A member row is added for every Added change, including users who got no token
                // or were skipped. A failed insert is ignored.
                foreach (var memberChange in memberChanges.Where(x => x.ChangeType == IdentitySourceGroupMembershipChangeType.Added))
                {
                    try
                    {
                        //add member record after assignment, users may only be added onto subscription, but may fail as no tokens available...
                        await _asyncIdentitySourceGroupMemberRepository.AddAsync(new IdentitySourceGroupMember
                        {
                            GroupMembershipUpdateSubscriptionId = memberChange.GroupId,
                            UserUuid = memberChange.UserIdentifier
                        });
                    }
                    catch { }
                }

            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
