namespace ApplicationCore.Requests;

public class TokenImportRequest
{
}
