/*
 * Fields for changing an existing conditional access policy. It mirrors the create request, but
 * PolicyId takes the place of OrgId. The base gets a null key vault id.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class ConditionalAccessPolicyUpdateRequest : RequestBase
{
    public ConditionalAccessPolicyUpdateRequest(ServiceType serviceType, string? nameOfUserMakingRequest, string? userIdMakingRequest) 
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
    public ConditionalAccessPolicyAssessment Assessment { get; set; }
    public int? AuthenticationWorkflowId { get; set; }
    public bool AllUsers { get; set; }
    public bool AllApplications { get; set; }
    /// <summary>
    /// This list and the assignment lists have no initial value, so they are null unless set.
    /// </summary>
    public List<int> AssignedApplicationIds { get; set; }
    
    public List<ConditionalAccessPolicyUserAssignment> UserAssignments { get; set; }
    public List<ConditionalAccessPolicyGroupAssignment> GroupAssignments { get; set; }
    
}
