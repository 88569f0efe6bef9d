/*
 * Selects the domains linked to the given application through their Applications collection.
 */
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class DomainByApplicationIdSpecification : Specification<Domain>
{
    public DomainByApplicationIdSpecification(int applicationId)
    {
        _ = Query.Where(i => i.Applications.Any(x => x.ApplicationId == applicationId));
    }
}
