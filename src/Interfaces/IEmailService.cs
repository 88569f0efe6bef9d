/*
 * Sends email for an organisation and manages SMTP settings at two levels. Ralmefen-wide settings
 * have cached and NoCache reads plus an update, and per-organisation settings are updated from a
 * request. Both cache refreshes take a refreshCode string.
 */
using ApplicationCore.Entities.Email;
using ApplicationCore.Requests;

namespace ApplicationCore.Interfaces;

public interface IEmailService
{
    Task Send(EmailMessage emailMessage, int orgId);
    Task<EmailAddress> GetDeliveryEmail(int orgId);
    Task<SmtpServerSettings> GetRalmefenSmtpServerSettings();
    Task<SmtpServerSettings> GetRalmefenSmtpServerSettingsNoCache();
    Task UpdateRalmefenSmtpServerSettings(SmtpServerSettings smtpServerSettings);
    Task UpdateOrganisationSmtpSettings(OrganisationUpdateEmailSettingsRequest organisationUpdateEmailSettingsRequest);
    Task RefreshRalmefenSmtpServerSettingsCache(string refreshCode);
    Task RefreshOrganisationSmtpSettings(int orgId, string refreshCode);
}
