/*
 * Service provider for NPS extension clients; the public constructor fixes
 * ServiceProviderType.NpsExtensionClient and passes the rest to ServiceProvider.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

public class NpsExtensionClientServiceProvider : ServiceProvider
{
    /// <summary>
    /// Leaves every property at its default and sets no provider type.
    /// </summary>
    protected NpsExtensionClientServiceProvider()
    {
    }

    public NpsExtensionClientServiceProvider(int orgId, string serviceProviderGuid, string name, int applicationId, string description)
        : base(ServiceProviderType.NpsExtensionClient, orgId, serviceProviderGuid, name, applicationId, description)
    {
    }
}
