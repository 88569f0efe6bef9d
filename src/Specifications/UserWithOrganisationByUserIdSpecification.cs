/*
 * Selects the user with the given UserId and loads the user's Organisation navigation alongside
 * it.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class UserWithOrganisationByUserIdSpecification : Specification<User>
{
    public UserWithOrganisationByUserIdSpecification(int userId)
    {
        Query
            .Where(x => x.UserId == userId)
            .Include(x => x.Organisation);
    }
}
