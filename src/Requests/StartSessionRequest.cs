namespace ApplicationCore.Requests;

public class StartSessionRequest
{
}
