/*
 * Fields for changing a license assignment policy. It mirrors the create request, but a PolicyId
 * takes the place of OrgId.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class LicenseAssignmentPolicyUpdateRequest : RequestBase
{
    public LicenseAssignmentPolicyUpdateRequest(ServiceType serviceType, string? nameOfUserMakingRequest, string? userIdMakingRequest) 
        : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, null)
    {
    }
    
    /// <summary>
    /// Selects the policy to change. No organisation id is carried.
    /// </summary>
    public int PolicyId { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public PolicyStatus PolicyStatus { get; set; } 
    
    public bool AllUsers { get; set; }
    public bool AllLicenses { get; set; }
    
    public List<int> AssignedLicenseIds { get; set; }
    
    public List<LicenseAssignmentPolicyGroupAssignment> GroupAssignments { get; set; }
}
