using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

/// <summary>
/// A tenant. OrgId is its key; OrganisationNo is the number handed out from CounterOrganisation.
/// </summary>
public class Organisation
{
    /// <summary>
    /// The SMTP values are given only by organisations that send mail through their own server
    /// (useRalmefenEmailServerSettings false).
    /// </summary>
    public Organisation(string name, int organisationNo, bool userConsoleEnabled, bool manageOtherAuthenticationMethods,
        string? applicationIconUrl, string? applicationLogoUrl, bool safeIdQrCodeEnabled, bool safeIdAppServiceEnabled,
        string ucAppName, string cacAppName, string safeIdSubdomain, bool useRalmefenEmailServerSettings,
        string smtpServer = null, SmtpSslOptions smtpSslOption = SmtpSslOptions.None, int? smtpServerPort = null,
        bool anonymousLogin = false, string smtpUserName = null, string smtpPassword = null,
        string fromEmailAddress = null, string fromName = null)
    {
        Name = name;
        OrganisationNo = organisationNo;
        UserConsoleEnabled = userConsoleEnabled;
        ManageOtherAuthenticationMethods = manageOtherAuthenticationMethods;
        ApplicationIconUrl = applicationIconUrl;
        ApplicationLogoUrl = applicationLogoUrl;
        SafeIdQrCodeEnabled = safeIdQrCodeEnabled;
        SafeIdAppServiceEnabled = safeIdAppServiceEnabled;
        UcAppName = ucAppName;
        CacAppName = cacAppName;
        SafeIdSubdomain = safeIdSubdomain;
        UseRalmefenEmailServerSettings = useRalmefenEmailServerSettings;
        SmtpServer = smtpServer;
        SmtpSslOption = smtpSslOption;
        SmtpServerPort = smtpServerPort;
        AnonymousLogin = anonymousLogin;
        SmtpUserName = smtpUserName;
        SmtpPassword = smtpPassword;
        FromEmailAddress = fromEmailAddress;
        FromName = fromName;
        DateCreated = DateTime.UtcNow;
    }

    private Organisation()
    {
    }

    public int OrgId { get; set; }
    public int OrganisationNo { get; set; }
    public string Name { get; set; }

    /// <summary>
    /// Set when the organisation is registered with the SafeID app service; null until then.
    /// </summary>
    public Guid? OrganisationUuid { get; set; }

    /// <summary>
    /// Null for organisations created before the date was recorded.
    /// </summary>
    public DateTime? DateCreated { get; set; }

    public bool UserConsoleEnabled { get; set; }
    public bool ManageOtherAuthenticationMethods { get; set; }
    public string? ApplicationIconUrl { get; set; }
    public string? ApplicationLogoUrl { get; set; }
    public bool SafeIdQrCodeEnabled { get; set; }
    public bool SafeIdAppServiceEnabled { get; set; }
    public string SafeIdSubdomain { get; set; }

    /// <summary>
    /// Machine ids stored for the User Console and the Customer Administration Console licences.
    /// </summary>
    public string UcAppName { get; set; }
    public string CacAppName { get; set; }

    public bool ActivityLogEnabled { get; set; }
    public int ActivityLogRetentionDays { get; set; }

    public bool UseRalmefenEmailServerSettings { get; set; }
    public string SmtpServer { get; set; }
    public SmtpSslOptions SmtpSslOption { get; set; }
    public int? SmtpServerPort { get; set; }
    public bool AnonymousLogin { get; set; }
    public string SmtpUserName { get; set; }
    public string SmtpPassword { get; set; }
    public string FromEmailAddress { get; set; }
    public string FromName { get; set; }

    public List<User> Users { get; set; } = new List<User>();
    public List<Contact> Contacts { get; set; } = new List<Contact>();
    public List<Policy> Policies { get; set; } = new List<Policy>();
    public List<IdentitySource> IdentitySources { get; set; } = new List<IdentitySource>();
    public List<Application> Applications { get; set; } = new List<Application>();
    public List<License> Licenses { get; set; } = new List<License>();
}
