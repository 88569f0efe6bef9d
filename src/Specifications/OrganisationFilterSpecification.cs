/*
 * Applies the same name filter as the paginated organisation specification, but without paging or
 * includes; a blank name returns every organisation.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
namespace ApplicationCore.Specifications;
public class OrganisationFilterSpecification: Specification<Organisation>
   
{
    public OrganisationFilterSpecification(string name)
    {
        Query
            .Where(i => string.IsNullOrWhiteSpace(name) || i.Name.Contains(name));

    }
}
