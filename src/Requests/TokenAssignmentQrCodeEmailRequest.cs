namespace ApplicationCore.Requests;

public class TokenAssignmentQrCodeEmailRequest
{
}
