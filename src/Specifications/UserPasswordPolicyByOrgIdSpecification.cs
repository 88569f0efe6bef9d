/*
 * Selects the user password policy records whose OrgId matches the given organisation id.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class UserPasswordPolicyByOrgIdSpecification : Specification<UserPasswordPolicy>
{
    public UserPasswordPolicyByOrgIdSpecification(int orgId)
    {
        Query
            .Where(x => x.OrgId == orgId);
    }
}
