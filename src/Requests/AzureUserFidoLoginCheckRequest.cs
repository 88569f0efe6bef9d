/*
 * Input for a FIDO login check on one user. LastSignInCreatedDateSeen is nullable, unlike
 * DateTokenAssigned.
 */
namespace ApplicationCore.Requests;

public class AzureUserFidoLoginCheckRequest
{
    public string UserId { get; set; }
    public string FidoTokenDisplayName { get; set; }
    public DateTime DateTokenAssigned { get; set; }
    public DateTime? LastSignInCreatedDateSeen { get; set; }
}
