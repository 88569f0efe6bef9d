/*
 * Pairs an Organisation with the UseRalmefenEmailServerSettings flag and new SMTP server settings.
 * It does not derive from RequestBase, so it carries no requester identity.
 */
using ApplicationCore.Entities;
using ApplicationCore.Entities.Email;
using System.ComponentModel.DataAnnotations;

namespace ApplicationCore.Requests
{
    public class OrganisationUpdateEmailSettingsRequest
    {
        public Organisation Organisation { get; set; }
        public bool UseRalmefenEmailServerSettings { get; set; }

        public SmtpServerSettings NewOrganisationSmtpServerSettings { get; set; }
    }
}
