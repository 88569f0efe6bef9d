/*
 * A request that holds other requests in a queue and takes its RequestId from the caller.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class MultiStepRequest : RequestBase
{
    public MultiStepRequest(string requestId, ServiceType serviceType, string? nameOfUserMakingRequest,
        string? userIdMakingRequest, int? azureKeyVaultId) : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
    {
        RequestId = requestId;
        // Starts as an empty queue, so entries come out in the order they were added.
        Requests = new Queue<RequestBase>();
    }
    
    public Queue<RequestBase> Requests { get; set; }
}
