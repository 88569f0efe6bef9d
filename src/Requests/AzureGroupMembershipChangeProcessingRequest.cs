/*
 * A work item that hands a batch of group member changes for one Azure AD identity source to
 * IGroupMembershipService. GetServiceType names the service to resolve and ProcessRequest forwards
 * to it. GetProcessorId builds a key for each identity source, and GetProcessorIdForReset rebuilds
 * the same key from an IdentitySource.
 */
using ApplicationCore.Entities;
using ApplicationCore.Interfaces;

namespace ApplicationCore.Requests;

public class AzureGroupMembershipChangeProcessingRequest : IIdentitySourceRequest
{
    public AzureAdIdentitySource AzureAdIdentitySource { get; set; }

    public List<IdentitySourceGroupMemberChange> MemberChanges { get; set; }

    /// <summary>
    /// An identity source id of 7 gives "AGMCPR7". Reading this while AzureAdIdentitySource is null
    /// throws NullReferenceException.
    /// </summary>
    public string GetProcessorId => $"AGMCPR{AzureAdIdentitySource.IdentitySourceId}";

    public Type GetServiceType => typeof(IGroupMembershipService);
    public async Task ProcessRequest(object? service, object? request, CancellationToken cancellationToken)
    {
        // These explicit casts throw InvalidCastException if the objects passed in are of other
        // types. The request passed in is forwarded, not this instance.
        var castService = (IGroupMembershipService) service;
        var castRequest = (AzureGroupMembershipChangeProcessingRequest) request;

        await castService.ProcessAzureGroupMembershipChanges(castRequest, cancellationToken);
    }

    /// <summary>
    /// This must build the same string as GetProcessorId, so change the two formats together.
    /// </summary>
    public static string GetProcessorIdForReset(IdentitySource identitySource)
    {
        return $"AGMCPR{identitySource.IdentitySourceId}";
    }
}
