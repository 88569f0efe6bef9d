/*
 * Builds query specifications over TokenAssignment for a repository to evaluate. Each one selects
 * assignments either by identity source id plus user UUID, or by assignment id. Each eager-loads
 * the assignment's Token, and the two "WithTokenAndProduct" classes also load that Token's
 * TokenProduct. The UUID match lower-cases both sides, so "ABC" and "abc" find the same rows.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class TokenAssignmentWithTokenAndProductByIdentitySourceIdAndUserUuidSpecification : Specification<TokenAssignment>
    {
        public TokenAssignmentWithTokenAndProductByIdentitySourceIdAndUserUuidSpecification(int identitySourceId, string userUuid)
        {
            // ThenInclude chains off the preceding Include, so TokenProduct is loaded through
            // Token; without that Include the ThenInclude would have nothing to attach to.
            Query.Where(x => x.IdentitySourceId == identitySourceId && x.IdentitySourceUserUuid.ToLower() == userUuid.ToLower())
                .Include(x => x.Token).ThenInclude(x => x.TokenProduct);
        }
        
    }

    /// <summary>
    /// Internal, so visible only within this assembly.
    /// </summary>
    internal class TokenAssignmentWithTokenAndProductByTokenAssignmentIdSpecification : Specification<TokenAssignment>
    {
        public TokenAssignmentWithTokenAndProductByTokenAssignmentIdSpecification(int tokenAssignmentId)
        {
            Query.Where(x => x.TokenAssignmentId == tokenAssignmentId)
                .Include(x => x.Token).ThenInclude(x => x.TokenProduct);
        }
    }

    public class TokenAssignmentWithTokenByIdentitySourceIdAndUserUuidSpecification : Specification<TokenAssignment>
    {
        public TokenAssignmentWithTokenByIdentitySourceIdAndUserUuidSpecification(int identitySourceId, string userUuid)
        {
            Query.Where(x => x.IdentitySourceId == identitySourceId && x.IdentitySourceUserUuid.ToLower() == userUuid.ToLower())
                .Include(x => x.Token);
        }

        public TokenAssignmentWithTokenByIdentitySourceIdAndUserUuidSpecification(int identitySourceId, string userUuid, Enums.TokenProductType tokenProductType)
        {
            // The product type is reached through Token.TokenProduct in the criteria only, so
            // results load Token but not TokenProduct, since just Token is included.
            Query.Where(x => x.IdentitySourceId == identitySourceId && x.IdentitySourceUserUuid.ToLower() == userUuid.ToLower()
                    && x.Token.TokenProduct.TokenProductType == tokenProductType)
                .Include(x => x.Token);
        }
    }

    internal class TokenAssignmentWithTokenByTokenAssignmentIdSpecification : Specification<TokenAssignment>
    {
        public TokenAssignmentWithTokenByTokenAssignmentIdSpecification(int tokenAssignmentId)
        {
            Query.Where(x => x.TokenAssignmentId == tokenAssignmentId)
                .Include(x => x.Token);
        }
    }
}
