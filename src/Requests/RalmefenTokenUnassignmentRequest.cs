/*
 * Request to unassign a token from a user in an organisation and identity source, given by UPN and
 * serial number. Slots are provided for the token, assignment id, assignment and identity source.
 * The base gets a null key vault id.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.Exceptions;
using ApplicationCore.Interfaces;

namespace ApplicationCore.Requests;

public class RalmefenTokenUnassignmentRequest : RequestBase
{
    public RalmefenTokenUnassignmentRequest(ServiceType serviceType, string? nameOfUserMakingRequest, string? userIdMakingRequest) 
        : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, null)
    {
    }
    
    public int OrgId { get; set; }
    
    public int IdentitySourceId { get; set; }
    
    public string Upn { get; set; }
    
    public string SerialNumber { get; set; }
    
    public Token Token { get; set; }
    
    /// <summary>
    /// Nullable, beside the TokenAssignment object itself.
    /// </summary>
    public int? TokenAssignmentId { get; set; }
    
    public TokenAssignment TokenAssignment { get; set; }
    
    /// <summary>
    /// Its type is the IdentitySource base type, not AzureAdIdentitySource.
    /// </summary>
    public IdentitySource AzureAdIdentitySource { get; set; }
}
