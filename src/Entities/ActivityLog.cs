namespace ApplicationCore.Entities;

public class ActivityLog
{
}
