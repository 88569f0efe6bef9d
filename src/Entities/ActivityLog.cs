/*
 * A plain record of one logged event, with its actor, target and time and with the service,
 * activity and error kinds as enum values; it holds no logic.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

/// <summary>
/// One entry of an organisation's activity log.
/// </summary>
public class ActivityLog
{
    public int ActivityLogId { get; set; }
    public int OrgId { get; set; }
    public DateTime DateTime { get; set; }
    public string Actor { get; set; }
    public string Target { get; set; }
    public int IdentitySourceId { get; set; }
    public ServiceType ServiceId { get; set; }
    public ActivityType ActivityId { get; set; }
    public ErrorType ErrorId { get; set; }
    public string ActivityDescription { get; set; }
}
