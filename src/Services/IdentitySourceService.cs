/*
 * Persists a new Azure AD identity source by handing it directly to a repository typed to that
 * source; no fields are checked or set before the add, and nothing is returned to the caller.
 */
using ApplicationCore.Entities;
using ApplicationCore.Interfaces;
using System.Threading.Tasks;

namespace ApplicationCore.Services
{
  public class IdentitySourceService : IIdentitySourceService
  {
    private readonly IAsyncRepository<AzureAdIdentitySource> _azureAdIdentitySourceRepository;

    public IdentitySourceService(
        IAsyncRepository<AzureAdIdentitySource> azureAdIdentitySourceRepository)
    {
      _azureAdIdentitySourceRepository = azureAdIdentitySourceRepository;
    }

    public async Task CreateAzureIdentitySource(AzureAdIdentitySource azureAdIdentitySource)
    {
      await _azureAdIdentitySourceRepository.AddAsync(azureAdIdentitySource);
    }
  }
}
