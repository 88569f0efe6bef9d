/*
 * Fields for creating an organisation with its first admin user. It holds optional icon and logo
 * URLs, a subdomain, and flags for the user console, other authentication methods and app
 * features.
 */
namespace ApplicationCore.Requests;

public class CreateOrganisationRequest
{
    public string Name { get; set; }
    public bool UserConsoleEnabled { get; set; }

    public bool ManageOtherAuthenticationMethods { get; set; }

    public string AdminUserFirstName { get; set; }

    public string AdminUserLastName { get; set; }

    public string AdminUserEmail { get; set; }

    public string AdminMobileNumber { get; set; }

    /// <summary>
    /// Nullable, like ApplicationLogoUrl, so neither URL has to be given.
    /// </summary>
    public string? ApplicationIconUrl { get; set; }

    public string? ApplicationLogoUrl { get; set; }

    public bool SafeIdQrCodeEnabled { get; set; }
    public bool SafeIdAppServiceEnabled { get; set; }
    public string SafeIdSubdomain { get; set; }
}
