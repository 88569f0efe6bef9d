/*
 * Selects an organisation's roles that have a user with any identity whose UserPrincipalName
 * exactly equals upn.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
namespace ApplicationCore.Specifications;
public class RoleByUpnAndOrgSpecification: Specification<Role>
   
{
    public RoleByUpnAndOrgSpecification(string upn, int orgId)
    {
        Query.Where(x => x.Users.Any(x=> x.UserIdentities.Any( z=> z.UserPrincipalName == upn)) && x.OrgId == orgId);
    }
}
