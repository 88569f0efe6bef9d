/*
 * A service provider whose type is fixed to Eam; it adds no members.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

public class EamServiceProvider : ServiceProvider
{
    /// <summary>
    /// This parameterless constructor can be reached only from the class and its subclasses.
    /// </summary>
    protected EamServiceProvider()
    {
    }

    public EamServiceProvider(int orgId, string serviceProviderGuid, string name, int applicationId, string description)
        : base(ServiceProviderType.Eam, orgId, serviceProviderGuid, name, applicationId, description)
    {
    }
}
