namespace ApplicationCore.Requests;

public class TokenAssignmentActivationRequest
{
}
