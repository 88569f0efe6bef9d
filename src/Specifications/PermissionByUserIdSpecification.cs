/*
 * Selects permissions whose Role includes a user with the given UserId, so it covers every role
 * that user holds.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
namespace ApplicationCore.Specifications;
public class PermissionByUserIdSpecification : Specification<Permission>

{
    public PermissionByUserIdSpecification(int userId)
    {
        Query.Where(x => x.Role.Users.Any(x => x.UserId == userId));
    }
}
