/*
 * Selects the domains of one organisation whose Applications collection has no entry for the given
 * application id.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class DomainNotAssignedToApplicationSpecification : Specification<Domain>
{
    public DomainNotAssignedToApplicationSpecification(int orgId, int applicationId)
    {
        // The inner x is each linked application, not the domain.
        Query
            .Where(x =>
                x.OrgId == orgId
                && !x.Applications.Any(x => x.ApplicationId == applicationId)
            );
    }
}
