/*
 * Selects every AzureKeyVault in the given organisation, with no paging and no related data
 * loaded.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class AzureKeyVaultFilterSpecification : Specification<AzureKeyVault>
    {
        public AzureKeyVaultFilterSpecification(int orgId)
        {
            Query
              .Where(x => x.OrgId == orgId);
        }
    }
}
