/*
 * Pairs an identifier with the new password produced by a reset.
 */
namespace ApplicationCore.Results;
public class AzurePasswordResetResult
{
    public string Id { get; set; }
    public string NewPassword { get; set; }
}
