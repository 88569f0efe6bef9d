/*
 * Selects the domains whose FQDN equals the given string exactly.
 */
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class DomainByFqdnSpecification : Specification<Domain>
{
    public DomainByFqdnSpecification(string fqdn)
    {
        _ = Query.Where(x => x.FQDN == fqdn);
    }
}
