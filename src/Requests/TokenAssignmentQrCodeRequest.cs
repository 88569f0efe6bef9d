namespace ApplicationCore.Requests;

public class TokenAssignmentQrCodeRequest
{
}
