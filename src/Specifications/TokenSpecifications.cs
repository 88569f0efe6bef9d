/*
 * Builds Token specifications for repository queries. They filter by organisation, token store,
 * serial number, product id or product type, asset number or assigned flag, or by whether any of
 * the token's assignments belongs to a given identity source and user. Filters on TokenProduct or
 * TokenAssignments act only in the criteria, and only the asset-number-with-product form
 * eager-loads TokenProduct. The two asset-number forms reject a blank asset number when
 * constructed.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class TokenByAtLeastOneAssignmentWithIdentitySourceIdAndUserUuid : Specification<Token>
    {
        public TokenByAtLeastOneAssignmentWithIdentitySourceIdAndUserUuid(int identitySourceId, string userUuid)
        {
            // The inner lambda reuses the name x for each TokenAssignment, shadowing the outer
            // token. A token matches if at least one assignment has both the identity source and
            // the UUID. The UUID uses plain equality, not lower-casing as in the TokenAssignment
            // lookups.
            Query.Where(x => x.TokenAssignments.Any(x => x.IdentitySourceId == identitySourceId && x.IdentitySourceUserUuid == userUuid));
        }
    }

    public class TokenByOrgIdAndAssetNumberSpecification : Specification<Token>
    {
        public TokenByOrgIdAndAssetNumberSpecification(int orgId, string assetNumber)
        {
            // Checked in the constructor, so a null, empty or whitespace asset number throws
            // ArgumentException before any query is built or run.
            if (string.IsNullOrWhiteSpace(assetNumber))
            {
                throw new ArgumentException("Asset number cannot be null or whitespace");
            }

            Query.Where(x => x.OrgId == orgId && x.AssetNumber == assetNumber);
        }
    }

    public class TokenByOrgIdAndAssetNumberWithProductSpecification : Specification<Token>
    {
        public TokenByOrgIdAndAssetNumberWithProductSpecification(int orgId, string assetNumber)
        {
            if (string.IsNullOrWhiteSpace(assetNumber))
            {
                throw new ArgumentException("Asset number cannot be null or whitespace");
            }

            // Include loads each matched token's TokenProduct; placing it before Where does not
            // change which tokens match.
            Query.Include(x => x.TokenProduct).Where(x => x.OrgId == orgId && x.AssetNumber == assetNumber);
        }
    }

    public class TokenByOrgIdAndSerialNumberSpecification : Specification<Token>
    {
        public TokenByOrgIdAndSerialNumberSpecification(int orgId, string serialNumber)
        {
            // Filters on the token's own OrgId, whereas TokenSpecification reaches the org through
            // TokenStore.
            Query.Where(x => x.OrgId == orgId && x.SerialNumber == serialNumber);
        }
    }

    public class TokenByOrgIdAndTokenProductTypeAndSerialSpecification : Specification<Token>
    {
        public TokenByOrgIdAndTokenProductTypeAndSerialSpecification(int orgId, Enums.TokenProductType tokenProductType, string serialNumber)
        {
            Query.Where(x => x.OrgId == orgId && x.TokenProduct.TokenProductType == tokenProductType && x.SerialNumber == serialNumber);
        }
    }

    public class TokenByOrgIdAndTokenProductTypeSpecification : Specification<Token>
    {
        public TokenByOrgIdAndTokenProductTypeSpecification(int orgId, Enums.TokenProductType tokenProductType)
        {
            Query.Where(x => x.OrgId == orgId && x.TokenProduct.TokenProductType == tokenProductType);
        }
    }

    public class TokenByOrgIdSpecification : Specification<Token>
    {
        public TokenByOrgIdSpecification(int orgId)
        {
            Query.Where(x => x.OrgId == orgId);
        }
    }

    public class TokenBySerialNumberAndProductTypeSpecification : Specification<Token>
    {
        public TokenBySerialNumberAndProductTypeSpecification(string serialNumber, Enums.TokenProductType tokenProductType)
        {
            // There is no org or store condition, so tokens with this serial and product type
            // match across all organisations.
            Query.Where(x => x.SerialNumber == serialNumber && x.TokenProduct.TokenProductType == tokenProductType);
        }
    }

    public class TokenBySerialNumberAndTokenProductIdAndTokenStoreIdSpecification : Specification<Token>
    {
        public TokenBySerialNumberAndTokenProductIdAndTokenStoreIdSpecification(string serialNumber, int tokenProductId, int tokenStoreId)
        {
            // Same as the product-and-serial match below, narrowed to one token store.
            Query.Where(x => x.SerialNumber == serialNumber && x.TokenProductId == tokenProductId && x.TokenStoreId == tokenStoreId);
        }
    }

    public class TokenBySerialNumberAndTokenProductIdSpecification : Specification<Token>
    {
        public TokenBySerialNumberAndTokenProductIdSpecification(string serialNumber, int tokenProductId)
        {
            Query.Where(x => x.SerialNumber == serialNumber && x.TokenProductId == tokenProductId);
        }
    }

    public class TokenByTokenStoreIdAndAssignedSpecification : Specification<Token>
    {
        public TokenByTokenStoreIdAndAssignedSpecification(int tokenStoreId, bool assigned)
        {
            // Passing false selects the store's unassigned tokens, and true the assigned ones.
            Query.Where(x => x.TokenStoreId == tokenStoreId && x.Assigned == assigned);
        }
    }

    public class TokenByTokenStoreIdAndAtLeastOneAssignmentInIdentitySourceSpecification : Specification<Token>
    {
        public TokenByTokenStoreIdAndAtLeastOneAssignmentInIdentitySourceSpecification(int tokenStoreId, int identitySourceId)
        {
            // A token qualifies when any assignment, for any user, is in the identity source;
            // tokens with no assignments never match.
            Query.Where(x => x.TokenStoreId == tokenStoreId && x.TokenAssignments.Any(x => x.IdentitySourceId == identitySourceId));
        }
    }

    public class TokenByTokenStoreIdAndTokenProductTypeSpecification : Specification<Token>
    {
        public TokenByTokenStoreIdAndTokenProductTypeSpecification(int tokenStoreId, Enums.TokenProductType tokenProductType)
        {
            Query.Where(x => x.TokenStoreId == tokenStoreId && x.TokenProduct.TokenProductType == tokenProductType);
        }
    }

    public class TokenByTokenStoreIdSpecification : Specification<Token>
    {
        public TokenByTokenStoreIdSpecification(int tokenStoreId)
        {
            Query.Where(x => x.TokenStoreId == tokenStoreId);
        }
    }
}
