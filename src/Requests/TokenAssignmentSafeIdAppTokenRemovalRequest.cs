namespace ApplicationCore.Requests;

public class TokenAssignmentSafeIdAppTokenRemovalRequest
{
}
