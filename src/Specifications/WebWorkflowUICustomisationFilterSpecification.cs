/*
 * Selects all UI customisations of one organisation, whether enabled or not, with no paging. It is
 * the same filter as the paginated specification, without Skip and Take.
 */
using Ardalis.Specification;
using System.Linq;
using ApplicationCore.Entities;
using ApplicationCore.Helpers;

namespace ApplicationCore.Specifications
{
    public class WebWorkflowUICustomisationFilterSpecification : Ardalis.Specification.Specification<WebWorkflowUICustomisation>
    {
        public WebWorkflowUICustomisationFilterSpecification(int orgId)
        {
            
            Query
                .Where(x => x.OrgId == orgId);
        }
    }
}
