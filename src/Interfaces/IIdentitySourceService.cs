/*
 * Creates an Azure AD identity source from the given entity.
 */
using ApplicationCore.Entities;

namespace ApplicationCore.Interfaces;

public interface IIdentitySourceService
{
    Task CreateAzureIdentitySource(AzureAdIdentitySource azureAdIdentitySource);
}
