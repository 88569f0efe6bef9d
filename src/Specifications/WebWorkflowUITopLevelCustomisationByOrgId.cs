/*
 * Matches an organisation's customisations that are enabled and have AllApplications set. Unlike
 * the by-application specification, it ignores the Applications links entirely.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;
using System.Linq;

namespace ApplicationCore.Specifications
{
    public class WebWorkflowUITopLevelCustomisationByOrgId : Specification<WebWorkflowUICustomisation>
    {
        public WebWorkflowUITopLevelCustomisationByOrgId(int orgId)
        {
            Query
                .Where(x => x.OrgId == orgId && x.AllApplications && x.Enabled);
        }
    }
}
