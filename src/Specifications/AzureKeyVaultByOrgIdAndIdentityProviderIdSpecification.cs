/*
 * Selects the AzureKeyVault rows that belong to the given organisation and reference the given
 * identity provider id; both ids must match.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications
{
    public class AzureKeyVaultByOrgIdAndIdentityProviderIdSpecification : Specification<AzureKeyVault>
    {
        public AzureKeyVaultByOrgIdAndIdentityProviderIdSpecification(int orgId, int identityProviderId)
        {
            Query
                .Where(x => x.OrgId == orgId && x.IdentityProviderId == identityProviderId);

        }
    }
}
