/*
 * Finds users by user name ignoring case, since both sides are lowercased before comparing, so
 * "Admin" matches "admin".
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class UserByUserNameSpecification : Specification<User>
{
    public UserByUserNameSpecification(string userName)
    {
        Query
            .Where(x => x.UserName.ToLower() == userName.ToLower());
    }
}
