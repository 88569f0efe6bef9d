/*
 * Reports whether a licence was installed, with a nullable request code and an optional error
 * message.
 */
namespace ApplicationCore.Results;
public class OnlineLicenseInstallResult
{
    public bool LicenseInstalled { get; set; }
    public string? LicenseInstallationRequestCode { get; set; }
    public string? ErrorMessage { get; set; }
}
