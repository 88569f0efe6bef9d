/*
 * Narrows ActivityLog rows to one organisation, then adds a condition for each optional argument
 * that is set, and skip and take page the result. Every Where adds a condition that a row must
 * also meet.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class ActivityLogFilterPaginatedSpecification : Specification<ActivityLog>
    {
        public ActivityLogFilterPaginatedSpecification(int skip, int take, int orgId, int? activityType, int? serviceType, string actor, int? errorType, string dateRange, string target, int? identitySource)
        {
            Query
                .Where(x => x.OrgId == orgId);

            if (activityType.HasValue)
                Query.Where(x => (int)x.ActivityId == activityType.Value);

            if (serviceType.HasValue)
                Query.Where(x => (int)x.ServiceId == serviceType.Value);

            // A null or whitespace-only actor or target skips its filter; otherwise Contains
            // matches any substring.
            if (!string.IsNullOrWhiteSpace(actor))
                Query.Where(x => x.Actor.Contains(actor));

            if (errorType.HasValue)
                Query.Where(x => (int)x.ErrorId == errorType.Value);

            // dateRange must be two DateTime.Parse-able values separated by one space. A single
            // value makes d[1] throw IndexOutOfRangeException, and unparseable text throws
            // FormatException. Both bounds are inclusive.
            if (!string.IsNullOrWhiteSpace(dateRange))
            {
                var d = dateRange.Split(" ");
                var startDate = DateTime.Parse(d[0]);
                var endDate = DateTime.Parse(d[1]);
                Query.Where(x => x.DateTime >= startDate && x.DateTime <= endDate);
            }

            if (!string.IsNullOrWhiteSpace(target))
                Query.Where(x => x.Target.Contains(target));
            if (identitySource.HasValue)
                Query.Where(x => x.IdentitySourceId == identitySource);

            Query.Skip(skip).Take(take);
        }
    }
}
