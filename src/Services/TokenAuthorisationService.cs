/*
 * Issues, resends and checks short numeric authorisation codes that gate self-registration of
 * tokens whose serial number is not yet known. Session data is read from the memory cache by
 * session id and gives the user's identity source, uuid, org and email. Codes are stored per
 * identity source, user uuid and serial number, last one day, and are emailed through the email
 * service. Verification compares a code against the stored one, and a separate call deletes it.
 */
using ApplicationCore.Entities;
using ApplicationCore.Entities.Email;
using ApplicationCore.Enums;
using ApplicationCore.Interfaces;
using ApplicationCore.Results;
using Microsoft.Extensions.Caching.Memory;
using System.Security.Cryptography;

namespace ApplicationCore.Services;

public class TokenAuthorisationService : ITokenAuthorisationService
{
    private readonly IAsyncRepository<Token> _asyncTokenRepository;
    private readonly IEmailService _emailService;
    private readonly IAsyncRepository<TokenAuthorisationCode> _asyncTokenAuthorisationCodeRepository;
    /// <summary>
    /// Keyed by session id; holds the SessionData whose AuthenticationUser supplies the identity,
    /// org and email used for every code.
    /// </summary>
    private readonly IMemoryCache _memoryCache;

    public TokenAuthorisationService(IAsyncRepository<Token> asyncTokenRepository, IEmailService emailService, IAsyncRepository<TokenAuthorisationCode> asyncTokenAuthorisationCodeRepository, IMemoryCache memoryCache)
    {
        _asyncTokenRepository = asyncTokenRepository;
        _emailService = emailService;
        _asyncTokenAuthorisationCodeRepository = asyncTokenAuthorisationCodeRepository;
        _memoryCache = memoryCache;
    }

    public async Task<TokenSelfRegistrationAuthorisationRequirmentCheckResult> GetTokenSelfRegistrationAuthorisationRequirement(Requests.GetTokenSelfRegistrationAuthorisationRequirementRequest request)
    {
        // A missing session throws here, whereas SendAuthorisationCode reports the same case as a
        // failed result.
        if (!_memoryCache.TryGetValue(request.SessionId, out SessionData sessionData))
        {
            throw new ArgumentException("Session not found");
        }

        // Known serial numbers need no code, so the result then carries no options or message.
        if (!await IsAuthorisationCodeRequired(request.TokenProductType, request.SerialNumber))
        {
            return new TokenSelfRegistrationAuthorisationRequirmentCheckResult { Required = false };
        }

        TokenAuthorisationCode? authorisationCode = await _asyncTokenAuthorisationCodeRepository.FirstOrDefaultAsync(new Specifications.TokenAuthorisationCodeByIdentitySourceIdAndUserUuidAndSerialNumberSpecification(sessionData.AuthenticationUser.IdentitySourceId, sessionData.AuthenticationUser.Uuid, request.SerialNumber));
        string message = "An authorisation code is required to register this token.";
        // A code is created when none exists and regenerated when expired (ExpiryDate earlier than
        // now); either way it gets a fresh one-day expiry and is emailed. A still-valid code is
        // left as is and not resent, so the message then omits the sent-to sentence.
        if (authorisationCode == null || authorisationCode.ExpiryDate < DateTime.UtcNow)
        {
            if (authorisationCode == null)
            {
                authorisationCode = await _asyncTokenAuthorisationCodeRepository.AddAsync(new TokenAuthorisationCode { Code = GenerateAuthorisationCode(), ExpiryDate = DateTime.UtcNow.AddDays(1), IdentitySourceId = sessionData.AuthenticationUser.IdentitySourceId, OrgId = sessionData.AuthenticationUser.OrgId, SerialNumber = request.SerialNumber, UserUuid = sessionData.AuthenticationUser.Uuid });
            }
            else
            {
                authorisationCode.Code = GenerateAuthorisationCode();
                authorisationCode.ExpiryDate = DateTime.UtcNow.AddDays(1);
                await _asyncTokenAuthorisationCodeRepository.UpdateAsync(authorisationCode);
            }

            await SendAuthorisationCodeEmail(sessionData.AuthenticationUser.OrgId, authorisationCode.Code, sessionData.AuthenticationUser.Email, sessionData.AuthenticationUser.FirstName, sessionData.AuthenticationUser.LastName);
            // The address is obscured, e.g. a local part abcde becomes ab***.
            message += " An authorisation code has been sent to " + ObscureEmailAddress(sessionData.AuthenticationUser.Email);
        }

        return new TokenSelfRegistrationAuthorisationRequirmentCheckResult
        {
            Required = true,
            AuthorisationOptions = await GetTokenSelfAuthorisationOptions(sessionData),
            AuthorisationCodeMessage = message
        };
    }

    /// <summary>
    /// Returns true only for a non-null code equal to the stored one for this identity source, user
    /// and serial number whose expiry has not passed. Success does not delete the code;
    /// RemoveTokenAuthorisationCode does that separately, so until then the same code keeps
    /// verifying.
    /// </summary>
    public async Task<bool> VerifyTokenAuthorisationCode(int identitySourceId, string userUuid, string serialNumber, string code)
    {
        if (code == null)
        {
            return false;
        }

        TokenAuthorisationCode? tokenAuthorisationCode = await _asyncTokenAuthorisationCodeRepository.FirstOrDefaultAsync(new Specifications.TokenAuthorisationCodeByIdentitySourceIdAndUserUuidAndSerialNumberSpecification(identitySourceId, userUuid, serialNumber));
        if (tokenAuthorisationCode == null || tokenAuthorisationCode.ExpiryDate < DateTime.UtcNow)
        {
            return false;
        }

        return code == tokenAuthorisationCode.Code;
    }

    /// <summary>
    /// Deletes the stored code for the identity source, user and serial number if there is one;
    /// when none exists nothing happens.
    /// </summary>
    public async Task RemoveTokenAuthorisationCode(int identitySourceId, string userUuid, string serialNumber)
    {
        TokenAuthorisationCode? tokenAuthorisationCode = await _asyncTokenAuthorisationCodeRepository.FirstOrDefaultAsync(new Specifications.TokenAuthorisationCodeByIdentitySourceIdAndUserUuidAndSerialNumberSpecification(identitySourceId, userUuid, serialNumber));
        if (tokenAuthorisationCode != null)
        {
            await _asyncTokenAuthorisationCodeRepository.DeleteAsync(tokenAuthorisationCode);
        }
    }

    /// <summary>
    /// A code is needed only when no token of the given product type with this serial number
    /// already exists in the token repository; every other product type never needs one.
    /// </summary>
    public async Task<bool> IsAuthorisationCodeRequired(TokenProductType tokenProductType, string serialNumber)
    {
        switch (tokenProductType)
        {
            case TokenProductType.RfidToken:
                //the presence of serial number within c_token table automatically mean it's a real token!
                return !await _asyncTokenRepository.AnyAsync(new Specifications.TokenBySerialNumberAndProductTypeSpecification(serialNumber, TokenProductType.RfidToken));
            
            case TokenProductType.DeviceFingerprintToken:
                //the presence of serial number within c_token table automatically mean it's a real token!
                return !await _asyncTokenRepository.AnyAsync(new Specifications.TokenBySerialNumberAndProductTypeSpecification(serialNumber, TokenProductType.DeviceFingerprintToken));

            default:
                return false;
        }
    }

    /// <summary>
    /// Offers EMAIL as the only channel, labelled with the obscured address; nothing is awaited, so
    /// the task completes synchronously.
    /// </summary>
    public async Task<TokenSelfAuthorisationOptions> GetTokenSelfAuthorisationOptions(SessionData sessionData)
    {
        List<KeyValuePair<string, string>> authorisationCodeChannels = new(){
        new KeyValuePair<string, string>("EMAIL", ObscureEmailAddress(sessionData.AuthenticationUser.Email))};

        return new TokenSelfAuthorisationOptions
        {
            AuthorisationCodeChannels = authorisationCodeChannels,
            ContactInformationForAuthorisation = "Please contact your administrator for code",
            UserCanSendAuthorisationCode = true
        };
    }

    /// <summary>
    /// Reuses an unexpired code unchanged, so a resend sends the same digits, and only a missing or
    /// expired code is replaced with a new one valid for one day. The code is stored before the
    /// channel is checked, and any channel other than EMAIL throws NotSupportedException.
    /// </summary>
    public async Task<SendActivationCodeResult> SendAuthorisationCode(string sessionId, string channel, string serialNumber)
    {
        if (!_memoryCache.TryGetValue(sessionId, out SessionData? sessionData))
        {
            return new SendActivationCodeResult { Success = false, ErrorMessage = "Session not found" };
        }

        TokenAuthorisationCode? tokenAuthorisationCode = await _asyncTokenAuthorisationCodeRepository.FirstOrDefaultAsync(new Specifications.TokenAuthorisationCodeByIdentitySourceIdAndUserUuidAndSerialNumberSpecification(sessionData.AuthenticationUser.IdentitySourceId, sessionData.AuthenticationUser.Uuid, serialNumber));

        if (tokenAuthorisationCode == null)
        {
            tokenAuthorisationCode = await _asyncTokenAuthorisationCodeRepository.AddAsync(new TokenAuthorisationCode { Code = GenerateAuthorisationCode(), ExpiryDate = DateTime.UtcNow.AddDays(1), IdentitySourceId = sessionData.AuthenticationUser.IdentitySourceId, OrgId = sessionData.AuthenticationUser.OrgId, SerialNumber = serialNumber, UserUuid = sessionData.AuthenticationUser.Uuid });
        }
        else
        {
            if (tokenAuthorisationCode.ExpiryDate < DateTime.UtcNow)
            {
                tokenAuthorisationCode.Code = GenerateAuthorisationCode();
                tokenAuthorisationCode.ExpiryDate = DateTime.UtcNow.AddDays(1);
                await _asyncTokenAuthorisationCodeRepository.UpdateAsync(tokenAuthorisationCode);
            }
        }

        if (channel == "EMAIL")
        {
            await SendAuthorisationCodeEmail(sessionData.AuthenticationUser.OrgId, tokenAuthorisationCode.Code, sessionData.AuthenticationUser.Email, sessionData.AuthenticationUser.FirstName, sessionData.AuthenticationUser.LastName);
        }
        else
        {
            throw new NotSupportedException();
        }

        return new SendActivationCodeResult { Success = true };
    }

    private static string ObscureEmailAddress(string emailAddress)
    {
        string[] emailParts = emailAddress.Split("@");
        if (emailParts[0].Length > 2)
        {
            char[] obscuredEmail = new char[emailParts[0].Length];
            for (int i = 0; i < emailParts[0].Length; i++)
            {
                obscuredEmail[i] = i < 2 ? emailParts[0][i] : '*';
            }
            return new string(obscuredEmail) + "@" + emailParts[1];
        }

        return emailAddress;
    }

    /// <summary>
    /// Builds a minimal HTML body that greets the first name and states the code, addresses it to
    /// the user and sends it through the email service for the given org.
    /// </summary>
    private async Task SendAuthorisationCodeEmail(int orgId, string activationCode, string emailAddress, string firstName, string lastName)
    {
        EmailMessage emailMessage = new EmailMessage();
        emailMessage.Content = $"<!DOCTYPE html><html><p>Dear {firstName},</p>" +
                $"<p>Your authorisation code is {activationCode}</p></html>";

        emailMessage.Subject = "Your authorisation code";

        emailMessage.ToAddresses.Add(new EmailAddress { Address = emailAddress, Name = firstName + lastName });

        await _emailService.Send(emailMessage, orgId);
    }

    /// <summary>
    /// Draws a uniform value from 0 to 9999 with the cryptographic generator and left-pads it with
    /// zeros to four digits, e.g. 42 becomes 0042 and 7 becomes 0007; values that already have four
    /// digits are returned as is.
    /// </summary>
    private static string GenerateAuthorisationCode()
    {
        string newCode = RandomNumberGenerator.GetInt32(0, 10000).ToString();
        if (newCode.Length != 4)
        {
            int difference = 4 - newCode.Length;
            for (int i = 0; i < difference; i++)
            {
                newCode = "0" + newCode;
            }
        }
        return newCode;

    }
}
