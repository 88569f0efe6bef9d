namespace ApplicationCore.Requests;

public class SalesForceTokenSafeIdQrCodeEmailRequest
{
}
