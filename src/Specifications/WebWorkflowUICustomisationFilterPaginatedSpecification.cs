/*
 * Selects one page of an organisation's UI customisations. It filters by OrgId, then skips skip
 * rows and takes take rows. The query sets no ordering of its own.
 */
using Ardalis.Specification;
using System.Linq;
using ApplicationCore.Entities;
using ApplicationCore.Helpers;

namespace ApplicationCore.Specifications
{
    public class WebWorkflowUICustomisationFilterPaginatedSpecification : Ardalis.Specification.Specification<WebWorkflowUICustomisation>
    {
        public WebWorkflowUICustomisationFilterPaginatedSpecification(int skip, int take, int orgId)
        {
            Query
                .Where(x => x.OrgId == orgId)
                .Skip(skip)
                .Take(take);
        }
    }
}
