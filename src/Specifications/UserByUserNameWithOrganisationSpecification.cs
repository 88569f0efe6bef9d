/*
 * Finds users whose UserName equals the given value exactly, with no case folding, and loads each
 * one's Organisation.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class UserByUserNameWithOrganisationSpecification : Specification<User>
{
    public UserByUserNameWithOrganisationSpecification(string userName)
    {
        Query
            .Where(x => x.UserName == userName)
            .Include(x => x.Organisation);
    }
}
