/*
 * Builds unpaged token queries using the same organisation, store and serial rules as the
 * paginated token filter. The third constructor replaces the optional partial serial match with an
 * exact match on both serial and product id.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications
{
    public class TokenFilterSpecification : Specification<Token>
    {
        public TokenFilterSpecification(int orgId, string serialNumber, List<int> tokenStoreIds)
        {
            // An empty store list yields no rows, and a blank serial matches every serial.
            Query.Where(x => x.TokenStore.OrgId == orgId && tokenStoreIds.Any(tsids => tsids == x.TokenStoreId) && (string.IsNullOrWhiteSpace(serialNumber) || x.SerialNumber.Contains(serialNumber)));
        }

        public TokenFilterSpecification(int orgId, Enums.TokenProductType tokenProductType, string serialNumber, List<int> tokenStoreIds)
        {
            Query.Where(x => x.TokenStore.OrgId == orgId && x.TokenProduct.TokenProductType == tokenProductType && tokenStoreIds.Any(tsids => tsids == x.TokenStoreId) && (string.IsNullOrWhiteSpace(serialNumber) || x.SerialNumber.Contains(serialNumber)));
        }
        public TokenFilterSpecification(int orgId, string serialNumber, int tokenProductId)
        {
            // Equality here, not Contains, so a blank serial matches only tokens whose serial is
            // that same value.
            Query.Where(x => x.TokenStore.OrgId == orgId && x.TokenProductId == tokenProductId && x.SerialNumber == serialNumber);
        }
    }
}
