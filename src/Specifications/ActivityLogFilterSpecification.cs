/*
 * Applies the same organisation filter and optional conditions as
 * ActivityLogFilterPaginatedSpecification, but without Skip or Take, so it selects every matching
 * ActivityLog row. Each argument that is set adds a condition that must also hold.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Specifications
{
    public class ActivityLogFilterSpecification : Specification<ActivityLog>
    {
        public ActivityLogFilterSpecification(int orgId, int? activityType, int? serviceType, string actor, int? errorType, string dateRange, string target, int? identitySource)
        {
            Query
                .Where(x => x.OrgId == orgId);

            if (activityType.HasValue)
                Query.Where(x => (int)x.ActivityId == activityType.Value);

            if (serviceType.HasValue)
                Query.Where(x => (int)x.ServiceId == serviceType.Value);

            if (!string.IsNullOrWhiteSpace(actor))
                Query.Where(x => x.Actor.Contains(actor));

            if (errorType.HasValue)
                Query.Where(x => (int)x.ErrorId == errorType.Value);

            if (!string.IsNullOrWhiteSpace(dateRange))
            {
                // Expects two values separated by one space and parsed with DateTime.Parse; fewer
                // parts or unparseable text throw before any query runs.
                var d = dateRange.Split(" ");
                var startDate = DateTime.Parse(d[0]);
                var endDate = DateTime.Parse(d[1]);
                Query.Where(x => x.DateTime >= startDate && x.DateTime <= endDate);
            }

            if (!string.IsNullOrWhiteSpace(target))
                Query.Where(x => x.Target.Contains(target));
            // The comparison uses a nullable int, so it matches only rows whose IdentitySourceId
            // equals the given value.
            if (identitySource.HasValue)
                Query.Where(x => x.IdentitySourceId == identitySource);
        }
    }
}
