/*
 * Loads tokens with their condition and product, either by id or by exact serial number within one
 * organisation.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class TokenWithTokenConditionAndProductSpecification : Specification<Token>
    {
        public TokenWithTokenConditionAndProductSpecification(int tokenId)
        {
            Query.Include(x => x.TokenCondition)
                 .Include(x => x.TokenProduct)
                 .Where(x => x.TokenId == tokenId);
        }
        
        public TokenWithTokenConditionAndProductSpecification(int orgId, string serialNumber)
        {
            // Matches on serial alone within the organisation, so, unlike lookups that also fix
            // the product, nothing here narrows the result to a single product's token.
            Query.Include(x => x.TokenCondition)
                 .Include(x => x.TokenProduct)
                 .Where(x => x.TokenStore.OrgId == orgId && x.SerialNumber == serialNumber);
        }
    }
}
