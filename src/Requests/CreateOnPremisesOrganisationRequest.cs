/*
 * Fields for creating an on-premises organisation: its name and subdomain, the first admin user's
 * name and contact details, and SMTP settings for outgoing mail, including sender address and
 * name.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class CreateOnPremisesOrganisationRequest
{
    public string Name { get; set; }
    
    public string SafeIdSubdomain { get; set; }

    public string AdminUserFirstName { get; set; }

    public string AdminUserLastName { get; set; }

    public string AdminUserEmail { get; set; }

    public string AdminMobileNumber { get; set; }

    public string SmtpServer { get; set; }
    public SmtpSslOptions SmtpSslOption { get; set; }
    /// <summary>
    /// Nullable, so no port has to be given.
    /// </summary>
    public int? SmtpServerPort { get; set; }
    public bool AnonymousLogin { get; set; }
    public string SmtpUserName { get; set; }
    public string SmtpPassword { get; set; }
    public string FromEmailAddress { get; set; }
    public string FromName { get; set; }
}
