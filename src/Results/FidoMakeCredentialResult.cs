/*
 * Carries what FIDO credential creation returns: CBOR authenticator data, each attestation
 * certificate as a byte array, the device SKU and serial number, an optional PIN, a PIN-reset
 * flag, and error details.
 */
namespace ApplicationCore.Results
{
    public class FidoMakeCredentialResult
    {
        public byte[] AuthDataCborBytes { get; set; }
        public byte[][] ArrayOfAttestationCeritifcateBytes { get; set; }
        public bool Error { get; set; }
        public string ErrorMessage { get; set; }
        public bool PinResetRequired { get; set; }
        public string SkuString { get; set; }
        public string SerialNumber { get; set; }
        public string? Pin { get; set; }
        public byte[] ClientData { get; set; } // prior version data for backwards compatiblity while we migrate I.e Yubico 5.1 etc.
        public byte[] Signature { get; set; }
    }
}
