/*
 * Reports whether an offline licence was installed, with a nullable error message.
 */
namespace ApplicationCore.Results;
public class OfflineLicenseInstallResult
{
    public bool LicenseInstalled { get; set; }
    public string? ErrorMessage { get; set; }
}
