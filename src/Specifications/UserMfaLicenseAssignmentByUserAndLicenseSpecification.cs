/*
 * Selects a user's assignment of one license, matched by identity source, user UUID and license id
 * together, so all three must agree.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class UserMfaLicenseAssignmentByUserAndLicenseSpecification : Specification<UserMfaLicenseAssignment>
{
    public UserMfaLicenseAssignmentByUserAndLicenseSpecification(int identitySourceId, string userUuid, int licenseId)
    {
        Query
            .Where(x => x.IdentitySourceId == identitySourceId && x.UserUuid == userUuid && x.LicenseId == licenseId);
    }
}
