/*
 * Pairs a QR code image, held as a Base64 string, with an accompanying password.
 */
namespace ApplicationCore.Results
{

    public class GetQrCodeImageBase64StringResult
    {
        public string QrCodeImageBase64String { get; set; }
        public string Password { get; set; }
    }
}
