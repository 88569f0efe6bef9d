// Stand-in for Entra's MFA verification (push, phone app code, calls, SMS and voice codes) on the
// in-memory tenants of AzureTenants: a push or call gets the answer the test put in the tenant's
// Answers for the user; SMS and voice codes are kept in the tenant's PhoneSessions, where a test
// reads them; app codes are checked against the user's software and hardware OATH tokens.
using System.Security.Cryptography;
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.Interfaces;
using ApplicationCore.Results;
using OtpNet;

namespace Stubs;

public class AzureAuthenticationService : IAzureAuthenticationService
{
    private readonly AzureTenants _tenants;

    public AzureAuthenticationService(AzureTenants tenants)
    {
        _tenants = tenants;
    }

    /// <summary>
    /// The user and the user's phone number of the type; the error when either is missing.
    /// </summary>
    private static (AzureAdUser User, string Phone, string Error) FindPhone(AzureTenants.Tenant tenant, string upn, EntraPhoneType phoneType)
    {
        var user = tenant.FindUser(upn);
        var phone = user == null ? null
            : phoneType == EntraPhoneType.Mobile ? user.MobilePhone
            : tenant.Attribute(user.Id, phoneType.ToString());
        return string.IsNullOrWhiteSpace(phone)
            ? (user, null, user == null ? $"User {upn} not found" : $"User {upn} has no {phoneType} phone number")
            : (user, phone, null);
    }

    /// <summary>
    /// Sends a code to the user's phone; returns the session id, or null with the error.
    /// </summary>
    private static (string SessionId, string Error) SendCode(AzureTenants.Tenant tenant, string upn, EntraPhoneType phoneType, string channel)
    {
        var (user, phone, error) = FindPhone(tenant, upn, phoneType);
        if (error != null)
        {
            return (null, error);
        }

        var sessionId = Guid.NewGuid().ToString();
        tenant.PhoneSessions[sessionId] = new AzureTenants.PhoneSession
        {
            Upn = user.Upn, Channel = channel, PhoneNumber = phone,
            Code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6")
        };
        return (sessionId, null);
    }

    private static AzureTenants.PhoneSession FindSession(AzureTenants.Tenant tenant, string upn, string sessionId, string channel) =>
        sessionId != null && tenant.PhoneSessions.TryGetValue(sessionId, out var session) && session.Channel == channel &&
        string.Equals(session.Upn, upn, StringComparison.OrdinalIgnoreCase)
            ? session
            : null;

    /// <summary>
    /// A code is good once: the session is gone after it is accepted.
    /// </summary>
    private static (bool Accepted, string Error) VerifyCode(AzureTenants.Tenant tenant, string upn, string sessionId, string code, string channel)
    {
        var session = FindSession(tenant, upn, sessionId, channel);
        if (session == null)
        {
            return (false, "Session not found");
        }

        if (session.Code != code?.Trim())
        {
            return (false, "Incorrect code");
        }

        tenant.PhoneSessions.Remove(sessionId);
        return (true, null);
    }

    private static EntraPushAuthenticationResult Answer(AzureTenants.Tenant tenant, string upn) =>
        tenant.Answers.TryGetValue(upn, out var approved)
            ? new EntraPushAuthenticationResult { AuthenticationResult = approved }
            : new EntraPushAuthenticationResult { ErrorMessage = "The user did not respond" };

    /// <summary>
    /// This stub throws NotImplementedException instead of returning a bearer token, so any caller
    /// that needs one fails here.
    /// </summary>
    public Task<string> FetchBearerToken(AzureAdIdentitySource azureAdIdentitySource) => throw new NotImplementedException();

    public Task<EntraPushAuthenticationResult> SendPushAndGetResponse(AzureAdIdentitySource azureAdIdentitySource, string userPrincipalName)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        // Unlike a real push, nothing is sent and nothing waits: the preset answer in Answers is
        // returned at once.
        return Task.FromResult(tenant.FindUser(userPrincipalName) == null
            ? new EntraPushAuthenticationResult { ErrorMessage = $"User {userPrincipalName} not found" }
            : Answer(tenant, userPrincipalName));
    }

    public Task<EntraStartPushAuthenticationResult> SendPushAndGetNumberToMatch(AzureAdIdentitySource azureAdIdentitySource, string userPrincipalName)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        var user = tenant.FindUser(userPrincipalName);
        if (user == null)
        {
            return Task.FromResult(new EntraStartPushAuthenticationResult { ErrorMessage = $"User {userPrincipalName} not found" });
        }

        var sessionId = Guid.NewGuid().ToString();
        var entropy = RandomNumberGenerator.GetInt32(10, 100).ToString();
        tenant.PhoneSessions[sessionId] = new AzureTenants.PhoneSession { Upn = user.Upn, Channel = "Push", Code = entropy };
        return Task.FromResult(new EntraStartPushAuthenticationResult { PushRequestSent = true, Entropy = entropy, SessionId = sessionId });
    }

    /// <summary>
    /// The session stays open until the user answers.
    /// </summary>
    public Task<EntraPushAuthenticationResult> GetPushResponse(AzureAdIdentitySource azureAdIdentitySource, string userPrincipalName, string sessionId)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        if (FindSession(tenant, userPrincipalName, sessionId, "Push") == null)
        {
            return Task.FromResult(new EntraPushAuthenticationResult { ErrorMessage = "Session not found" });
        }

        var result = Answer(tenant, userPrincipalName);
        if (result.AuthenticationResult != null)
        {
            tenant.PhoneSessions.Remove(sessionId);
        }

        return Task.FromResult(result);
    }

    /// <summary>
    /// Accepts a current code (one step either side) of the user's software OATH methods or of
    /// the hardware tokens enabled for the user.
    /// </summary>
    public Task<EntraVerifyPhoneAppOtpResult> VerifyPhoneAppOtp(AzureAdIdentitySource azureAdIdentitySource, string userPrincipalName, string code)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        var user = tenant.FindUser(userPrincipalName);
        if (user == null)
        {
            return Task.FromResult(new EntraVerifyPhoneAppOtpResult { ErrorMessage = $"User {userPrincipalName} not found" });
        }

        var totps = (tenant.SoftwareOathMethods.TryGetValue(user.Id, out var methods) ? methods : [])
            .Select(m => new Totp(Base32Encoding.ToBytes(m.SecretKey)))
            .Concat(tenant.TokensOf(user).Where(t => t.Enabled && t.Secret != null)
                .Select(t => new Totp(t.Secret, t.TimeInterval, timeCorrection: new TimeCorrection(DateTime.UtcNow.AddSeconds(t.TimeSkew * t.TimeInterval)))));
        var accepted = code != null && totps.Any(t => t.VerifyTotp(code.Trim(), out _, new VerificationWindow(1, 1)));
        return Task.FromResult(new EntraVerifyPhoneAppOtpResult { AuthenticationResult = accepted, ErrorMessage = accepted ? null : "Incorrect code" });
    }

    public Task<EntraTwoWayCallResult> MakeCallAndGetResponse(AzureAdIdentitySource azureAdIdentitySource, string userPrincipalName, EntraPhoneType entraPhoneType)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        var error = FindPhone(tenant, userPrincipalName, entraPhoneType).Error;
        if (error != null)
        {
            return Task.FromResult(new EntraTwoWayCallResult { ErrorMessage = error });
        }

        // As with pushes, no phone rings: the call is answered at once from Answers, after the
        // phone-number check.
        var answer = Answer(tenant, userPrincipalName);
        return Task.FromResult(new EntraTwoWayCallResult { AuthenticationResult = answer.AuthenticationResult, ErrorMessage = answer.ErrorMessage });
    }

    public Task<EntraSendOneWaySmsResult> SendOneWaySMS(AzureAdIdentitySource azureAdIdentitySource, string userPrincipalName)
    {
        var (sessionId, error) = SendCode(_tenants.For(azureAdIdentitySource), userPrincipalName, EntraPhoneType.Mobile, "Sms");
        return Task.FromResult(new EntraSendOneWaySmsResult { SmsSent = sessionId != null, SessionId = sessionId, ErrorMessage = error });
    }

    public Task<EntraVerifyOneWaySmsResult> VerifyOneWaySms(AzureAdIdentitySource azureAdIdentitySource, string userPrincipalName, string sessionId, string code)
    {
        var (accepted, error) = VerifyCode(_tenants.For(azureAdIdentitySource), userPrincipalName, sessionId, code, "Sms");
        return Task.FromResult(new EntraVerifyOneWaySmsResult { AuthenticationResult = accepted, ErrorMessage = error });
    }

    public Task<EntraSendOtpViaVoiceResult> SendOtpViaVoice(AzureAdIdentitySource azureAdIdentitySource, string userPrincipalName, EntraPhoneType entraPhoneType)
    {
        var (sessionId, error) = SendCode(_tenants.For(azureAdIdentitySource), userPrincipalName, entraPhoneType, "Voice");
        return Task.FromResult(new EntraSendOtpViaVoiceResult { OtpSent = sessionId != null, SessionId = sessionId, ErrorMessage = error });
    }

    public Task<EntraVerifyVoiceOtpResult> VerifyVoiceOtp(AzureAdIdentitySource azureAdIdentitySource, string userPrincipalName, string sessionId, string code)
    {
        var (accepted, error) = VerifyCode(_tenants.For(azureAdIdentitySource), userPrincipalName, sessionId, code, "Voice");
        return Task.FromResult(new EntraVerifyVoiceOtpResult { AuthenticationResult = accepted, ErrorMessage = error });
    }
}
