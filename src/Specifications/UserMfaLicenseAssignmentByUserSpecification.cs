/*
 * Selects all license assignments of one user, identified by identity source and UUID, loading
 * each assignment's License record.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class UserMfaLicenseAssignmentByUserSpecification : Specification<UserMfaLicenseAssignment>
{
    public UserMfaLicenseAssignmentByUserSpecification(int identitySourceId, string userUuid)
    {
        Query
            .Where(x => x.IdentitySourceId == identitySourceId && x.UserUuid == userUuid);
        Query
            .Include(x => x.License);
    }
}
