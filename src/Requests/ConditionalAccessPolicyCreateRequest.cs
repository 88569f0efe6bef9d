/*
 * Fields for creating a conditional access policy in one organisation. AllUsers and
 * AllApplications sit beside explicit user, group and application lists, and there is an optional
 * authentication workflow id. The base gets a null key vault id.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class ConditionalAccessPolicyCreateRequest : RequestBase
{
    /// <summary>
    /// No list is initialised here, so each stays null unless a caller sets it.
    /// </summary>
    public ConditionalAccessPolicyCreateRequest(ServiceType serviceType, string? nameOfUserMakingRequest, string? userIdMakingRequest) 
        : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, null)
    {
        
    }
    
    public int OrgId { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public PolicyStatus PolicyStatus { get; set; } 
    public ConditionalAccessPolicyAssessment Assessment { get; set; }
    public int? AuthenticationWorkflowId { get; set; }
    public bool AllUsers { get; set; }
    public bool AllApplications { get; set; }
    public List<int> AssignedApplicationIds { get; set; }
    
    public List<ConditionalAccessPolicyUserAssignment> UserAssignments { get; set; }
    public List<ConditionalAccessPolicyGroupAssignment> GroupAssignments { get; set; }
}
