/*
 * Declares Entra user verification for a given identity source and user principal name. It covers
 * push notifications, with or without a number to match, and a later response lookup by session
 * id. It also covers phone-app OTP checks and two-way calls, plus one-way SMS and voice OTPs that
 * are sent in one call and verified in a second call taking a session id and the code.
 * FetchBearerToken returns a bearer token string for the identity source.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.Results;
using System.Threading.Tasks;

namespace ApplicationCore.Interfaces;

public interface IAzureAuthenticationService
{
    Task<string> FetchBearerToken(AzureAdIdentitySource azureAdIdentitySource);

    Task<EntraPushAuthenticationResult> SendPushAndGetResponse(AzureAdIdentitySource azureAdIdentitySource, string userPrincipalName);

    /// <summary>
    /// Returns a start result rather than a final response. GetPushResponse takes a session id to
    /// fetch the outcome separately.
    /// </summary>
    Task<EntraStartPushAuthenticationResult> SendPushAndGetNumberToMatch(AzureAdIdentitySource azureAdIdentitySource, string userPrincipalName);

    Task<EntraPushAuthenticationResult> GetPushResponse(AzureAdIdentitySource azureAdIdentitySource, string userPrincipalName, string sessionId);

    Task<EntraVerifyPhoneAppOtpResult> VerifyPhoneAppOtp(AzureAdIdentitySource azureAdIdentitySource, string userPrincipalName, string code);

    /// <summary>
    /// EntraPhoneType selects which phone is called, as it does for SendOtpViaVoice.
    /// </summary>
    Task<EntraTwoWayCallResult> MakeCallAndGetResponse(AzureAdIdentitySource azureAdIdentitySource, string userPrincipalName, EntraPhoneType entraPhoneType);

    Task<EntraSendOneWaySmsResult> SendOneWaySMS(AzureAdIdentitySource azureAdIdentitySource, string userPrincipalName);

    Task<EntraVerifyOneWaySmsResult> VerifyOneWaySms(AzureAdIdentitySource azureAdIdentitySource, string userPrincipalName, string sessionId, string code);

    Task<EntraSendOtpViaVoiceResult> SendOtpViaVoice(AzureAdIdentitySource azureAdIdentitySource, string userPrincipalName, EntraPhoneType entraPhoneType);

    Task<EntraVerifyVoiceOtpResult> VerifyVoiceOtp(AzureAdIdentitySource azureAdIdentitySource, string userPrincipalName, string sessionId, string code);
}
