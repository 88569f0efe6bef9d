using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace ApplicationCore.Interfaces;

/// <summary>
/// Service that handles all logic for service providers
/// </summary>
public interface IServiceProviderService
{
    /// <summary>
    /// Creates a service provider
    /// </summary>
    Task<CreateServiceProviderResult> CreateServiceProvider(CreateServiceProviderRequest request);
}
