/*
 * Selects identity providers through their organisation's OrganisationNo rather than the OrgId
 * key, so the organisation number need not be resolved first.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class IdentityProviderFilterByOrganisationNoSpecification : Specification<IdentityProvider>
{
    public IdentityProviderFilterByOrganisationNoSpecification(int OrganisationNo)
    {
        Query.Where(i => i.Organisation.OrganisationNo == OrganisationNo);
    }
}
