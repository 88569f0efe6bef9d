/*
 * Covers organisation licensing: installing licenses online or offline and checking capacity for
 * token imports or per license type. It also computes status, limits, summaries and activity log
 * retention, and handles user MFA licenses and license assignment policies. Many members take the
 * useDbValueForUcMachineId and useDbValueForCacMachineId flags, while GetMachineId returns a
 * string directly.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace ApplicationCore.Interfaces;

public interface ILicenseService
{
    Task<OnlineLicenseInstallResult> InstallLicense(OnlineLicenseInstallRequest licenseInstallRequest);
    Task<OfflineLicenseInstallResult> InstallLicense(OfflineLicenseInstallRequest licenseInstallRequest);
    Task<bool> CanOrganisationImportTokens(int orgId, int numberOfTokensToBeImported, bool useDbValueForCacMachineId);

    /// <summary>
    /// Both flags default to false here; the other members that take them require callers to pass
    /// them explicitly.
    /// </summary>
    Task<bool> DoesOrganisationHaveEnoughLicenses(int orgId, LicenseType licenseType, bool useDbValueForUcMachineId = false,
        bool useDbValueForCacMachineId = false);

    Task SendExpirationReminderEmails(LicenseType licenseType);

    /// <summary>
    /// This is synchronous and works on Organisation and License entities the caller already has,
    /// rather than on an org id.
    /// </summary>
    string GetLicenseStatus(Organisation organisation, License license, bool useDbValueForUcMachineId,
        bool useDbValueForCacMachineId);

    Task<int> GetOrganisationTokenLimit(int orgId, LicenseType licenseType, bool useDbValueForUcMachineId,
        bool useDbValueForCacMachineId);

    Task SetOrganisationAppName(int orgId, LicenseType licenseType);
    string GetMachineId();
    Task<OrganisationLicenseSummary> GetOrganisationLicenseSummary(int orgId, bool useDbValueForUcMachineId,
        bool useDbValueForCacMachineId);

    /// <summary>
    /// The synchronous form takes an Organisation entity, while
    /// GetMaximumLogRetentionDayCountByOrgId starts from an org id and is async.
    /// </summary>
    int GetOrganisationActivityLogRetentionDayCount(Organisation organisationWithLicenses);
    Task<int> GetMaximumLogRetentionDayCountByOrgId(int orgId);
    Task<bool> DoesUserHaveAValidMfaLicense(int orgId, int identitySourceId, string userUuid);
    Task UnassignUserMfaLicense(UserMfaLicenseUnassignRequest userMfaLicenseUnassignRequest);
    /// <summary>
    /// Assignment returns a UserMfaLicenseAssignmentResult, whereas unassignment returns nothing.
    /// </summary>
    Task<UserMfaLicenseAssignmentResult> AssignUserMfaLicense(UserMfaLicenseAssignRequest userMfaLicenseAssignRequest);
    Task UpdateLicenseAssignmentPolicy(LicenseAssignmentPolicyUpdateRequest request);
    Task CreateLicenseAssignmentPolicy(LicenseAssignmentPolicyCreateRequest request);
}
