namespace ApplicationCore.Requests;

public class TokenGetNotesRequest
{
}
