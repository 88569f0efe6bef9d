using ApplicationCore.Authorization;
using ApplicationCore.Enums;
using ApplicationCore.Interfaces;

namespace ApplicationCore.Entities;

/// <summary>
/// An installed licence of an organisation. LicenseInstallationKey is the signed installation key
/// as installed; the other values are copied from it when it is added.
/// </summary>
public class License : IObjectAuthPropertyCheck
{
    public License(int orgId, DateTime expiryDate, int tokenLimit, string licenseInstallationKey, string licenseKey, LicenseType licenseType)
    {
        OrgId = orgId;
        ExpiryDate = expiryDate;
        TokenLimit = tokenLimit;
        LicenseInstallationKey = licenseInstallationKey;
        LicenseKey = licenseKey;
        LicenseType = licenseType;
    }

    private License()
    {
    }

    public int LicenseId { get; set; }
    public int OrgId { get; set; }
    public DateTime ExpiryDate { get; set; }
    public int TokenLimit { get; set; }
    public string LicenseInstallationKey { get; set; }
    public string LicenseKey { get; set; }
    public LicenseType LicenseType { get; set; }

    /// <summary>
    /// A licence belongs to the whole organisation, so only a system-wide scope covers it.
    /// </summary>
    public Task<bool> IsObjectWithinPermissionScope(List<PermissionScope> permissionScopes)
    {
        return PermissionScope.AnyIsSystemScope(permissionScopes);
    }

    public string GetAuthObjectType()
    {
        return "LIC";
    }

    public string GetAuthObjectId()
    {
        return LicenseId.ToString();
    }

    public string GetAuthObjectOrgId()
    {
        return OrgId.ToString();
    }
}
