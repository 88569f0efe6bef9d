namespace ApplicationCore.Requests;

public class SalesForceTokenSafeIdQrCodeRequest
{
}
