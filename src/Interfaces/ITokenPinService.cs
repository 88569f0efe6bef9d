using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace ApplicationCore.Interfaces;

/// <summary>
/// Covers token PIN resets, server side PIN updates and checks against the PIN policy.
/// </summary>
public interface ITokenPinService
{
    /// <summary>Reset the users token pin on the token hosting and IAM systems.</summary>
    Task<ResetTokenPinResult> ResetTokenPin(ResetTokenPinRequest request);

    /// <summary>Update just the IAM side pin. This will be used when the old and new pins are already confirmed. This
    /// will only happen when the pins have been reset by the token hosting pass through.</summary>
    Task<UpdateServerPinResult> UpdateServerPin(TokenAssignment tokenAssignment,string newPin);

    /// <summary>
    /// Checks whether the assignment's PIN meets the policy that applies to it.
    /// </summary>
    Task<TokenPinPolicyComplianceCheckResult> CheckPinPolicyCompliance(TokenAssignment tokenAssignment);
    /// <summary>
    /// Tells whether a PIN is needed for this product type in the given organisation and identity
    /// source.
    /// </summary>
    Task<bool> IsPinRequired(int orgId, int identitySourceId, TokenProductType tokenProductType);
}
