/*
 * Describes a unit of work that names its processor id and service type; ProcessRequest receives
 * both the service and the request as object.
 */
namespace ApplicationCore.Interfaces;

public interface IIdentitySourceRequest
{
    string GetProcessorId { get; }
    Type GetServiceType { get; }

    Task ProcessRequest(object service, object request, CancellationToken cancellationToken);
}
