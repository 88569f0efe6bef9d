/*
 * OIDC service provider; the public constructor fixes ServiceProviderType.Oidc and hands the other
 * values unchanged to ServiceProvider.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

public class OidcServiceProvider : ServiceProvider
{
    protected OidcServiceProvider()
    {
    }

    public OidcServiceProvider(int orgId, string serviceProviderGuid, string name, int applicationId, string description)
        : base(ServiceProviderType.Oidc, orgId, serviceProviderGuid, name, applicationId, description)
    {
    }
}
