namespace ApplicationCore.Requests;

public class TokenAssignmentSafeIdAppTokenInstallRequest
{
}
