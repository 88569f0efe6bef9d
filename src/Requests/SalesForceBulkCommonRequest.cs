/*
 * Defines SalesForce bulk item types that share a RequestId base. The assignment item checks its
 * token when it is constructed, and the unassignment item holds only a SalesForce token id.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using System;

namespace ApplicationCore.Requests;

public abstract class SalesForceBulkRequestBase
{
    public string RequestId { get; set; }
}

public class SalesForceBulkVersionTokenAssingmentRequest : SalesForceBulkRequestBase
{
    public SalesForceBulkVersionTokenAssingmentRequest(string requestId, string salesForceUserId, OathOtpToken oathOtpToken)
    {
        RequestId = requestId;
        SalesForceUserId = salesForceUserId;

        // The token's TokenProduct must be an OathOtpTokenProduct, or the cast throws. Algorithm
        // must equal "TOTP" exactly, since the comparison is case-sensitive, so "HOTP" or "totp"
        // raises ArgumentException.
        if (((OathOtpTokenProduct)oathOtpToken.TokenProduct).Algorithm !=  "TOTP")
        {
            throw new ArgumentException("Sales Force only works with TOTP tokens");
        }
        // For example, a TOTP token with a TimeInterval of 60 throws here; only 30 passes.
        if (((OathOtpTokenProduct)oathOtpToken.TokenProduct).TimeInterval != 30)
        {
            throw new ArgumentException("Sales Force only works with TOTP OATH Tokens with a 30 second time interval");
        }
        OathOtpToken = oathOtpToken;
    }


    public string SalesForceUserId { get; set; }

    public OathOtpToken OathOtpToken { get; set; }
}

public class SalesForceBulkVersionTokenUnassingmentRequest : SalesForceBulkRequestBase
{
    public string SalesForceTokenId { get; set; }
}
