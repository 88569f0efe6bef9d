/*
 * Returns one page of organisations filtered by name, eagerly loading each one's Licenses.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
namespace ApplicationCore.Specifications;
public class OrganisationFilterPaginatedSpecification: Specification<Organisation>
   
{
    public OrganisationFilterPaginatedSpecification(int skip, int take, string name)
    {
        // A null, empty or whitespace name makes the first clause true, so every organisation
        // passes; otherwise Name must contain the given text.
        Query
            .Where(i => string.IsNullOrWhiteSpace(name) || i.Name.Contains(name))
            .Skip(skip)
            .Take (take)
            .Include(x => x.Licenses);

    }
}
