/*
 * Finds organisations whose SafeIdSubdomain exactly equals the given value; no other filter is
 * applied and no related data is loaded.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
namespace ApplicationCore.Specifications;
public class OrganisationBySafeIdDomainSpecification: Specification<Organisation>
   
{
    public OrganisationBySafeIdDomainSpecification(string safeIdSubdomain)
    {
        Query.Where(x=>x.SafeIdSubdomain == safeIdSubdomain);
    }
}
