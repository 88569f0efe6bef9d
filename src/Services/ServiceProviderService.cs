/*
 * Creates a service provider of one of three kinds, tied to an existing application, and returns
 * its newly generated GUID. The caller needs the organisation-level "SP" permission and the "ASP"
 * permission on the application. The application is loaded between the two checks because the
 * second check needs the entity.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace ApplicationCore.Services;

public class ServiceProviderService : IServiceProviderService
{
    private readonly IAsyncRepository<ServiceProvider> _asyncServiceProviderRepository;
    private readonly IAsyncRepository<Application> _asyncApplicationRepository;

    public ServiceProviderService(IAsyncRepository<ServiceProvider> asyncServiceProviderRepository, IAsyncRepository<Application> asyncApplicationRepository)
    {
        _asyncServiceProviderRepository = asyncServiceProviderRepository;
        _asyncApplicationRepository = asyncApplicationRepository;
    }

    public async Task<CreateServiceProviderResult> CreateServiceProvider(CreateServiceProviderRequest request)
    {
        // Runs before any repository call, so it fails the same way whether or not the application
        // exists.
        if (!PermissionsHelper.CanUserCreateTopLevelResourceOrInstallLicense(request.PermissionsClaimValue, request.OrgId, "SP"))
        {
            throw new AuthorizationException("You do not have the permission required to create a service provider");
        }

        Application? application = await _asyncApplicationRepository.GetByIdAsync(request.ApplicationId);

        if (application == null)
        {
            throw new ArgumentException("Application not found");
        }

        // This check is made against the loaded application rather than only the organisation.
        if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, application, "ASP"))
        {
            throw new AuthorizationException("You do not have the permission required to assign this application to a new service provider");
        }

        // The GUID is generated here, passed to the entity constructor, and is the only value
        // returned.
        string serviceProviderGuid = Guid.NewGuid().ToString();
        ServiceProvider serviceProvider;

        switch (request.Type)
        {
            case ServiceProviderType.Eam:
                serviceProvider = new EamServiceProvider(request.OrgId, serviceProviderGuid, request.Name, application.ApplicationId, request.Description);
                break;
            case ServiceProviderType.NpsExtensionClient:
                serviceProvider = new NpsExtensionClientServiceProvider(request.OrgId, serviceProviderGuid, request.Name, application.ApplicationId, request.Description);
                break;
            case ServiceProviderType.Oidc:
                serviceProvider = new OidcServiceProvider(request.OrgId, serviceProviderGuid, request.Name, application.ApplicationId, request.Description);
                break;
            default:
                // Unsupported types throw before anything is saved.
                throw new ArgumentException("Service provider type not supported");
        }

        // Saved only after both permission checks and the type selection have passed.
        await _asyncServiceProviderRepository.AddAsync(serviceProvider);

        return new CreateServiceProviderResult
        {
            ServiceProviderGuid = serviceProviderGuid,
        };
    }
}
