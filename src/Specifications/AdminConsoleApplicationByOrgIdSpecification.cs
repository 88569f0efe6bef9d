/*
 * Selects Applications in one organisation whose AdminConsoleLocalLogin flag is true; both
 * conditions must hold.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class AdminConsoleApplicationByOrgIdSpecification : Specification<Application>
    {
        public AdminConsoleApplicationByOrgIdSpecification(int orgId)
        {
            Query.Where(i => i.OrgId == orgId && i.AdminConsoleLocalLogin);

        }
    }
}
