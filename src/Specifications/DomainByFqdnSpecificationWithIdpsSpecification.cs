/*
 * Selects the domains with the given FQDN and loads their identity providers.
 */
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class DomainByFqdnSpecificationWithIdpsSpecification : Specification<Domain>
{

    public DomainByFqdnSpecificationWithIdpsSpecification(string fqdn)
    {
        _ = Query.Where(x => x.FQDN == fqdn);
        // This second call on Query adds to the same specification.
        _ = Query.Include(x => x.IdentityProviders);
    }
}
