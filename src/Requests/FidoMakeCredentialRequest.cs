/*
 * Parameters for making a credential on a FIDO device at a path: client data, relying party, user,
 * extensions, key type, resident key and user verification flags, a timeout and a PIN.
 */
using System.Diagnostics.CodeAnalysis;
using ApplicationCore.Entities.Fido;
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

/// <summary>
/// Silences analyser rule CA1861 for the whole class.
/// </summary>
[SuppressMessage("Style", "CA1861:Avoid constant arrays as arguments", Justification = "We know what we are doing.")]
public class FidoMakeCredentialRequest
{
    public string FidoTokenPath { get; set; }

    /// <summary>
    /// Defaults to ECDSA when a caller does not set it.
    /// </summary>
    public FidoKeyType FidoKeyType { get; set; } = FidoKeyType.ECDSA;

    public byte[] ClientData { get; set; }

    public Dictionary<FidoExtensions, string> Extensions { get; set; }

    public FidoRelyingParty FidoRelyingParty { get; set; }

    public FidoUser FidoUser { get; set; }

    public bool ResidentKey { get; set; }

    public bool UserVerificationRequired { get; set; }
    public int Timeout { get; set; }

    public string Pin { get; set; }
}
