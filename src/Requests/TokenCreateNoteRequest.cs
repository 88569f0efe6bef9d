namespace ApplicationCore.Requests;

public class TokenCreateNoteRequest
{
}
