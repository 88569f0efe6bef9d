namespace ApplicationCore.Requests;

public class SalesForceTokenUnassignmentRequest
{
}
