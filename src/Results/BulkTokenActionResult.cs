/*
 * Records the outcome of one bulk token request as a BulkToken entity, extended with a request ID,
 * an error, a warning and an activation-error flag. Both constructors that take a request copy its
 * identifying fields, and only the second also records the outcome. The parameterless constructor
 * leaves every field at its default.
 */
using ApplicationCore.Requests;

namespace ApplicationCore.Results;

public class BulkTokenActionResult : Entities.BulkToken
{
    public BulkTokenActionResult()
    {
            
    }
    /// <summary>
    /// Copies identity fields only, so Error, Warning and ActivationError keep their defaults of
    /// null, null and false.
    /// </summary>
    public BulkTokenActionResult(BulkTokenRequest bulkTokenRequest)
    {
        RequestId = bulkTokenRequest.RequestId;
        Upn = bulkTokenRequest.Upn;
        UUID = bulkTokenRequest.UUID;
        TokenProductId = bulkTokenRequest.TokenProductId;
        SerialNumber = bulkTokenRequest.SerialNumber;
        ManufacturerCode = bulkTokenRequest.ManufacturerCode;
        ProductCode = bulkTokenRequest.ProductCode;
        ModelCode = bulkTokenRequest.ModelCode;
        AssetNumber = bulkTokenRequest.AssetNumber;
        if (bulkTokenRequest.OathOtpToken != null)
        {
                TokenId = bulkTokenRequest.OathOtpToken.TokenId;
        }
        // TokenId is first taken from the OATH OTP token and then overwritten by the request's own
        // TokenId when that is non-null, so the direct value wins. If both are null, TokenId keeps
        // its default.
        if (bulkTokenRequest.TokenId != null)
        {
            TokenId = bulkTokenRequest.TokenId;
        }
    }

    public BulkTokenActionResult(BulkTokenRequest bulkTokenRequest, string? error, string? warning, bool activationError = false)
    {
        // Whitespace-only text counts as absent here, so an error of " " with a warning of "x"
        // passes this check. Both values are still stored exactly as given.
        if (!string.IsNullOrWhiteSpace(error) && !string.IsNullOrWhiteSpace(warning))
        {
            throw new ArgumentException("A bulk result cannot contain both an error and warning");
        }

        RequestId = bulkTokenRequest.RequestId;
        Upn = bulkTokenRequest.Upn;
        UUID = bulkTokenRequest.UUID;
        TokenProductId = bulkTokenRequest.TokenProductId;
        SerialNumber = bulkTokenRequest.SerialNumber;
        ManufacturerCode = bulkTokenRequest.ManufacturerCode;
        ProductCode = bulkTokenRequest.ProductCode;
        ModelCode = bulkTokenRequest.ModelCode;
        AssetNumber = bulkTokenRequest.AssetNumber;
        Error = error;
        Warning = warning;
        ActivationError = activationError;
        if (bulkTokenRequest.OathOtpToken != null)
        {
            TokenId = bulkTokenRequest.OathOtpToken.TokenId;
        }
        if (bulkTokenRequest.TokenId != null)
        {
            TokenId = bulkTokenRequest.TokenId;
        }
    }

    public string? RequestId { get; set; }
    public string? Error { get; set; }
    public string? Warning { get; set; }
    public bool ActivationError { get; set; }
}
