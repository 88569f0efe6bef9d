/*
 * Selects an organisation's identity sources of the LocalIdentitySource subtype; the type test
 * excludes other kinds of identity source in the same organisation.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class LocalIdentitySourceByOrgIdSpecification : Ardalis.Specification.Specification<IdentitySource>
{
    public LocalIdentitySourceByOrgIdSpecification(int orgId)
    {
        Query.Where(i => i.OrgId == orgId && i is LocalIdentitySource);
    }
}
