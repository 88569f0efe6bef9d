namespace ApplicationCore.Entities;

/// <summary>
/// The credential of an NPS extension verify call: Code for PAP, or the base64 MS-CHAPv2
/// challenge and response. The names keep the extension's underscores.
/// </summary>
public class NpsExtensionCredential
{
    public string Code { get; set; }
    public string Ms_chap_challenge { get; set; }
    public string Ms_chap2_response { get; set; }
}
