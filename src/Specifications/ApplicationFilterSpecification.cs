/*
 * Selects every Application in the given organisation; unlike the paginated variants, it applies
 * no skip, take or includes.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class ApplicationFilterSpecification : Specification<Application>
    {
        public ApplicationFilterSpecification(int orgId)
        {
            Query
                .Where(x => x.OrgId == orgId);
        }
    }
}
