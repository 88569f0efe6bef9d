/*
 * Loads tokens with their condition, either by id or within an organisation by exact serial number
 * plus a manufacturer name or a product id. The extra criterion narrows serial lookups to one
 * manufacturer or one product.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class TokenWithTokenConditionSpecification : Specification<Token>
    {
        public TokenWithTokenConditionSpecification(int tokenId)
        {
            Query.Include(x => x.TokenCondition)
                 .Where(x => x.TokenId == tokenId);
        }

        public TokenWithTokenConditionSpecification(int orgId, string serialNumber, string manufacturerName)
        {
            // TokenProduct.ManufacturerName is used only for matching. The product is not
            // included, unlike in the combined condition-and-product lookup.
            Query.Include(x => x.TokenCondition)               
                 .Where(x => x.TokenStore.OrgId == orgId && x.SerialNumber == serialNumber && x.TokenProduct.ManufacturerName == manufacturerName);

        }

        public TokenWithTokenConditionSpecification(int orgId, string serialNumber, int tokenProductId)
        {
            // Same organisation and exact serial rules as above, but narrowed by product id
            // instead of manufacturer name.
            Query.Include(x => x.TokenCondition)
                 .Where(x => x.TokenStore.OrgId == orgId && x.TokenProductId == tokenProductId && x.SerialNumber == serialNumber);
        }
    }
}
