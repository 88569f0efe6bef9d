/*
 * Body that carries the new password for an Azure user password reset.
 */
namespace ApplicationCore.Requests;

public class AzurePasswordResetRequest
{
    public string NewPassword { get; set; }
}
