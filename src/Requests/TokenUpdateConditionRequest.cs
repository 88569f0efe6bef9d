namespace ApplicationCore.Requests;

public class TokenUpdateConditionRequest
{
}
