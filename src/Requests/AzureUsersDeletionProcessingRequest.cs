/*
 * A work item that asks IUserService to delete a set of users, given by UUID, from one identity
 * source in one organisation. The constructor starts UserUuids empty so callers can add to it at
 * once. ProcessRequest forwards to ProcessUsersDeletion.
 */
using ApplicationCore.Entities;
using ApplicationCore.Interfaces;

namespace ApplicationCore.Requests;

public class AzureUsersDeletionProcessingRequest : IIdentitySourceRequest
{
    public AzureUsersDeletionProcessingRequest(int identitySourceId, int orgId)
    {
       IdentitySourceId = identitySourceId;
       // The list starts empty, so callers can call Add without a null check.
       UserUuids = new List<string>();
       OrgId = orgId;
    }

    public int IdentitySourceId { get; set; }
    
    public List<string> UserUuids { get; set; }

    public int OrgId { get; set; }
    
    /// <summary>
    /// An identity source id of 7 gives "AUDPR7". Its prefix differs from the group-change key, so
    /// the two kinds of work never share a key.
    /// </summary>
    public string GetProcessorId => $"AUDPR{IdentitySourceId}";

    public Type GetServiceType => typeof(IUserService);
    public async Task ProcessRequest(object? service, object? request, CancellationToken cancellationToken)
    {
        // A service or request of another type throws InvalidCastException here.
        var castService = (IUserService) service;
        var castRequest = (AzureUsersDeletionProcessingRequest) request;

        await castService.ProcessUsersDeletion(castRequest, cancellationToken);
    }
    
    /// <summary>
    /// This must match the format of GetProcessorId exactly.
    /// </summary>
    public static string GetProcessorIdForReset(IdentitySource identitySource)
    {
        return $"AUDPR{identitySource.IdentitySourceId}";
    }
}
