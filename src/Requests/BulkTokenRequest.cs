/*
 * Extends BulkToken with optional data for each entry of a bulk operation: a request id, batch,
 * OATH token, delivery email, assignment and Azure token id. Every one of these is nullable.
 */
using ApplicationCore.Entities;

namespace ApplicationCore.Requests;

public class BulkTokenRequest : BulkToken
{
    public string? RequestId { get; set; }
    public TokenBatch? TokenBatch { get; set; }
    public OathOtpToken? OathOtpToken { get; set; }
    public string? DeliveryEmail { get; set; }
    public TokenAssignment? TokenAssignment { get; set; }
    public string? AzureTokenId { get; set; }
}
