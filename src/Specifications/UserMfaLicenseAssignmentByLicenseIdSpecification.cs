/*
 * Selects every MFA license assignment tied to the given license id, across all users and
 * organisations.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class UserMfaLicenseAssignmentByLicenseIdSpecification : Specification<UserMfaLicenseAssignment>
{
    public UserMfaLicenseAssignmentByLicenseIdSpecification(int licenseId)
    {
        Query
            .Where(x => x.LicenseId == licenseId);
    }
}
