/*
 * Fields for creating a license assignment policy in an organisation. AllUsers and AllLicenses sit
 * beside explicit license ids and group assignments.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class LicenseAssignmentPolicyCreateRequest : RequestBase
{
    public LicenseAssignmentPolicyCreateRequest(ServiceType serviceType, string? nameOfUserMakingRequest, string? userIdMakingRequest) 
        : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, null)
    {
    }
    
    public int OrgId { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public PolicyStatus PolicyStatus { get; set; } 
    
    public bool AllUsers { get; set; }
    public bool AllLicenses { get; set; }
    
    /// <summary>
    /// Neither list is initialised here, so both stay null unless set.
    /// </summary>
    public List<int> AssignedLicenseIds { get; set; }
    
    public List<LicenseAssignmentPolicyGroupAssignment> GroupAssignments { get; set; }
}
