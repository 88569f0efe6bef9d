// Stand-in for the mail server: keeps every message it is asked to send, per organisation, in
// SentMessages for tests to read. GetDeliveryEmail answers from the organisation's mail settings
// (its own From address, or the platform's, RalmefenDeliveryEmail, from the program's settings).
using ApplicationCore.Entities;
using ApplicationCore.Entities.Email;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Stubs;

public class EmailService : IEmailService
{
    private readonly IServiceProvider _serviceProvider;

    public EmailService(IServiceProvider serviceProvider, IConfiguration configuration)
    {
        _serviceProvider = serviceProvider;
        RalmefenDeliveryEmail = configuration.GetSection(nameof(RalmefenDeliveryEmail)).Get<EmailAddress>();
    }

    public Dictionary<int, List<EmailMessage>> SentMessages { get; } = new();

    /// <summary>
    /// The From address of the platform's own mail server, used by organisations that send through it.
    /// </summary>
    public EmailAddress RalmefenDeliveryEmail { get; }

    public Task Send(EmailMessage emailMessage, int orgId)
    {
        if (!SentMessages.TryGetValue(orgId, out var messages))
        {
            messages = new List<EmailMessage>();
            SentMessages[orgId] = messages;
        }

        messages.Add(emailMessage);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads the organisation from the database; throws when it is missing or its mail settings
    /// give no From address.
    /// </summary>
    public async Task<EmailAddress> GetDeliveryEmail(int orgId)
    {
        using var scope = _serviceProvider.CreateScope();
        var organisation = await scope.ServiceProvider.GetRequiredService<IAsyncRepository<Organisation>>().GetByIdAsync(orgId)
                           ?? throw new ArgumentException($"Organisation {orgId} not found");

        var address = organisation.UseRalmefenEmailServerSettings
            ? RalmefenDeliveryEmail is { } shared ? new EmailAddress { Address = shared.Address, Name = shared.Name } : null
            : organisation.FromEmailAddress == null ? null : new EmailAddress { Address = organisation.FromEmailAddress, Name = organisation.FromName };

        return address ?? throw new InvalidOperationException($"No delivery email address is set for organisation {orgId}");
    }

    public Task<SmtpServerSettings> GetRalmefenSmtpServerSettings() => throw new NotImplementedException();

    public Task<SmtpServerSettings> GetRalmefenSmtpServerSettingsNoCache() => throw new NotImplementedException();

    public Task UpdateRalmefenSmtpServerSettings(SmtpServerSettings smtpServerSettings) => throw new NotImplementedException();

    public Task UpdateOrganisationSmtpSettings(OrganisationUpdateEmailSettingsRequest organisationUpdateEmailSettingsRequest) =>
        throw new NotImplementedException();

    public Task RefreshRalmefenSmtpServerSettingsCache(string refreshCode) => throw new NotImplementedException();

    public Task RefreshOrganisationSmtpSettings(int orgId, string refreshCode) => throw new NotImplementedException();
}
