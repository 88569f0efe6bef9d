/*
 * Reports a per-user outcome keyed by UPN, with a success flag, an optional error, and the token's
 * product ID, serial number and asset number.
 */
namespace ApplicationCore.Results;
public class AzureAdSetDefaultSignInMethodResult
{
    public string Upn { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int TokenProductId { get; set; }
    public string SerialNumber { get; set; }
    public string AssetNumber { get; set; }
}
