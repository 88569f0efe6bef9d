/*
 * Writes activity log entries for an organisation only when that organisation has activity logging
 * turned on. It also deletes entries older than each organisation's licensed retention period, and
 * changes the logging flag and retention days. The on/off flag is kept in the memory cache under
 * the key "Org-{orgId}-ALE". Log reads that key through IsOrganisationActivityLogEnabled, which
 * fills it from the organisation repository on a miss.
 * UpdateOrganisationEnabledFlagAndRetentionDays overwrites the key, so the next Log call sees the
 * new setting without reading the organisation again.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.Interfaces;
using ApplicationCore.Specifications;
using Microsoft.Extensions.Caching.Memory;

namespace ApplicationCore.Services
{
    public class ActivityLogService : IActivityLogService
    {
        private readonly IAsyncRepository<ActivityLog> _asyncActivityLogRepository;
        private readonly IAsyncRepository<Organisation> _asyncOrganisationRepository;
        private readonly IActivityLogRepository _activityLogRepository;
        private readonly ILicenseService _licenseService;
        /// <summary>
        /// Shared per-organisation flag cache. Entries are set with no expiry options, so they stay
        /// until overwritten or evicted by the cache itself.
        /// </summary>
        private readonly IMemoryCache cache;

        public ActivityLogService(IAsyncRepository<ActivityLog> asyncActivityLogRepository, IAsyncRepository<Organisation> asyncOrganisationRepository, IActivityLogRepository activityLogRepository, ILicenseService licenseService, IMemoryCache cache)
        {
            _asyncActivityLogRepository = asyncActivityLogRepository;
            _asyncOrganisationRepository = asyncOrganisationRepository;
            _activityLogRepository = activityLogRepository;
            _licenseService = licenseService;
            this.cache = cache;
        }

        /// <summary>
        /// Does nothing when logging is off for the organisation, so a disabled organisation's
        /// activity is dropped rather than queued. The entry's DateTime is the UTC time of this
        /// call, which is what the retention purge compares against.
        /// </summary>
        public async Task Log(int orgId, string actor, string target, int identitySourceId, ServiceType serviceType, string activityDescription, ErrorType errorType, ActivityType activityType)
        {
            var organisationLogEnabled = await IsOrganisationActivityLogEnabled(orgId);

            if (organisationLogEnabled)
            {
                await _asyncActivityLogRepository.AddAsync(new ActivityLog()
                {
                    ActivityDescription = activityDescription,
                    ActivityId = activityType,
                    Actor = actor,
                    DateTime = DateTime.UtcNow,
                    ErrorId = errorType,
                    IdentitySourceId = identitySourceId,
                    OrgId = orgId,
                    ServiceId = serviceType,
                    Target = target
                });
            }
        }

        /// <summary>
        /// Loads organisations with their licenses because the license service derives each
        /// organisation's retention from them. Each organisation's old logs are then deleted in
        /// turn, one awaited call at a time.
        /// </summary>
        public async Task ProcessActivitiyLogsForAllOrganisations()
        {
            var allOrganisations = await _asyncOrganisationRepository.ListAsync(new OrganisationWithLicensesSpecification());

            foreach (var organisation in allOrganisations)
            {
                var retentionDayCount = _licenseService.GetOrganisationActivityLogRetentionDayCount(organisation);

                // Multiplying by -1 turns the day count into a backward offset from now. For a
                // retention of 30, entries stamped more than 30 × 24 hours before this moment are
                // removed. For 0, the cutoff is now itself.
                var removalDate = DateTime.UtcNow.AddDays(
                    -1 * retentionDayCount
                    );

                await _activityLogRepository.DeleteActivityLogsByOrgIdBeforeDate(organisation.OrgId, removalDate);
            }
        }

        /// <summary>
        /// On a cache miss, the organisation is loaded and its ActivityLogEnabled value is stored.
        /// isEnabled is then filled by reading that stored entry back, so hits and misses return a
        /// value from the same cache key.
        /// </summary>
        public async Task<bool> IsOrganisationActivityLogEnabled(int orgId)
        {
            var isEnabled = false;
            if (!cache.TryGetValue($"Org-{orgId}-ALE", out isEnabled))
            {
                var organisation = await _asyncOrganisationRepository.GetByIdAsync(orgId);
                cache.Set($"Org-{orgId}-ALE", organisation.ActivityLogEnabled);
                cache.TryGetValue($"Org-{orgId}-ALE", out isEnabled);
            }

            return isEnabled;
        }

        /// <summary>
        /// Validation runs before anything changes: a negative value is rejected without asking the
        /// license service. The maximum is inclusive, so with a license maximum of 90, 90 is
        /// accepted and 91 throws. Zero passes both checks. The new values are set on the passed
        /// entity; this method makes no repository call itself.
        /// </summary>
        public async Task UpdateOrganisationEnabledFlagAndRetentionDays(Organisation organisation, bool enabled, int retentionDays)
        {
            if (retentionDays < 0)
            {
                throw new ArgumentException("Activity Log Retention days cannot be negative!");
            }

            var maximumRetentionDays = await _licenseService.GetMaximumLogRetentionDayCountByOrgId(organisation.OrgId);

            if (retentionDays > maximumRetentionDays)
            {
                throw new ArgumentException($"Activity Log Retention days cannot exceed maximum ({maximumRetentionDays}) allowed by license.");
            }

            organisation.ActivityLogEnabled = enabled;
            organisation.ActivityLogRetentionDays = retentionDays;

            // Overwrites the cached flag so Log stops or starts writing immediately instead of
            // using the previously cached value.
            cache.Set($"Org-{organisation.OrgId}-ALE", enabled);
            
        }
    }
}
