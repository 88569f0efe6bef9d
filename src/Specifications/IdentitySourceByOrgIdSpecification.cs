/*
 * Selects all identity sources of one organisation, local ones included, unlike the filter
 * specifications that exclude them.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class IdentitySourceByOrgIdSpecification : Specification<IdentitySource>
{
    public IdentitySourceByOrgIdSpecification(int orgId)
    {
        Query.Where(i =>
            i.OrgId == orgId
        );
    }
}
