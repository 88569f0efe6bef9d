/*
 * Selects Azure AD identity sources in one organisation whose AzureMultitenantType equals the
 * given enum value; both conditions must hold for a row to match.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Specifications
{
    public class AzureIdentitySourceByOrgIdAndAzureMultitenantTypeSpecification : Specification<AzureAdIdentitySource>
    {
        public AzureIdentitySourceByOrgIdAndAzureMultitenantTypeSpecification(int orgId, AzureMultitenantType azureMultitenantType)
        {
            Query.Where(i => i.OrgId == orgId && i.AzureMultitenantType== azureMultitenantType);
        }
    }
}
