/*
 * Interfaces for the activity log: Log takes an organisation, actor, target, identity source,
 * ServiceType, ErrorType and ActivityType; the other members act per organisation, one of them
 * deleting by organisation id and a cutoff DateTime.
 */
using System.Linq.Expressions;
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using Org.BouncyCastle.Tsp;

namespace ApplicationCore.Interfaces;

public interface IActivityLogRepository
{
    Task DeleteActivityLogsByOrgIdBeforeDate(int orgId, DateTime dateTime);
}

public interface IActivityLogService
{
    Task Log(int orgId, string actor, string target, int identitySourceId, ServiceType serviceType, string activityDescription, ErrorType errorType, ActivityType activityType);
    Task ProcessActivitiyLogsForAllOrganisations();
    Task UpdateOrganisationEnabledFlagAndRetentionDays(Organisation organisation, bool enabled, int retentionDays);
}
