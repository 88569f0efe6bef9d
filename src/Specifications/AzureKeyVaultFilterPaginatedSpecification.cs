/*
 * Pages one organisation's AzureKeyVault rows with skip then take, and loads the related
 * OpendIdIdentityProvider for each vault on the page.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications
{
    public class AzureKeyVaultFilterPaginatedSpecification:Specification<AzureKeyVault>
    {
        public AzureKeyVaultFilterPaginatedSpecification(int skip, int take, int orgId)
        {
            Query.Where(i => i.OrgId == orgId)
                .Skip(skip).Take(take);

            Query.Include(x => x.OpendIdIdentityProvider);
        }
    }
}
