/*
 * Selects all Applications whose OrgId equals the given organisation id, with no paging or
 * includes.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class ApplicationByOrgIdSpecification : Specification<Application>
    {
        public ApplicationByOrgIdSpecification(int orgId)
        {
            Query
                .Where(i => i.OrgId == orgId);
        }
    }
}
