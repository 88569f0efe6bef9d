/*
 * Fields for creating a grid card token policy in an organisation: a PIN flag, an optional
 * identity source, challenge and passcode lengths, and a navigation wrapping flag. The base gets a
 * null key vault id.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class GridCardTokenPolicyCreateRequest : RequestBase
{
    public GridCardTokenPolicyCreateRequest(ServiceType serviceType, string? nameOfUserMakingRequest, string? userIdMakingRequest) 
        : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, null)
    {
    }
    
    public int OrgId { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public PolicyStatus PolicyStatus { get; set; }
    public bool PinRequired { get; set; }
    public int? IdentitySourceId { get; set; }
    /// <summary>
    /// Plain int values: nothing here limits their range.
    /// </summary>
    public int ChallengeLength { get; set; }
    public int PasscodeLength { get; set; }
    public bool AllowNavigationWrapping { get; set; }
}
