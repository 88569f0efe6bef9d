/*
 * Carries the access user certificate's thumbprint and subject, the CA certificate as Base64 with
 * a .cer file name, and an error flag.
 */
namespace ApplicationCore.Results
{
    public class CreateCertificateForAccessUserResult
    {
        public string? AccessUserCertThumbprint { get; set; }
        public string? AccessUserCertSubject { get; set; }
        public string? CaCertBase64Encoded { get; set; }
        public string? CaCertCerFileName { get; set; }
        public bool Error { get; set; }
    }
}
