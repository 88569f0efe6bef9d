/*
 * Selects all token profiles of one organisation, unpaged and without related data.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class TokenProfileFilterSpecification : Specification<TokenProfile>
    {
        public TokenProfileFilterSpecification(int orgId)
        {
            Query.Where(x => x.OrgId == orgId);
        }
    }
}
