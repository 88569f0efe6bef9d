/*
 * Builds SafeID tokens for an organisation and delivers them in one of three ways: as a QR code
 * (emailed, or returned as a base64 PNG), by pushing them to the SafeID App cloud service one at a
 * time, or in bulk. It also performs the one-time registration that the push paths depend on. Each
 * method except registration and password generation first checks organisation flags. The QR paths
 * need SafeIdQrCodeEnabled. The app-service paths need a non-null OrganisationUuid, which
 * RegisterStsWithSas sets, plus SafeIdAppServiceEnabled. When the token policy asks for
 * encryption, GenerateRandomPassword builds a password from the policy's length and complexity
 * string.
 */
using System.Text;
using ApplicationCore.Entities;
using ApplicationCore.Entities.Email;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using Microsoft.Extensions.Logging;
using QRCoder;

namespace ApplicationCore.Services;

public class SafeIdService : ISafeIdService
{
    private readonly ILogger<SafeIdService> _logger;
    private readonly IEmailService _emailService;
    private readonly ISafeIdAppCloudService _safeIdAppCloudService;
    private readonly IAsyncRepository<Organisation> _asyncOrganisationRepository;
    /// <summary>
    /// Pool used by RandomSpecial, and by RandomReplacementChar to decide whether a character
    /// counts as special. Entries such as '&lt;', '&amp;' and '"' are HTML-significant, which is
    /// why passwords are HtmlEncoded before going into email bodies.
    /// </summary>
    private static readonly char[] specialChracters = [ '!', '"', '#', '$', '%', '&', '\'', '(', ')', '*', '+', ',', '-', '.', '/',':', ';', '<', '=', '>', '?', '@', '[', '\\', ']', '_', '{', '}' ];

    public SafeIdService(ILogger<SafeIdService> logger, IEmailService emailService, ISafeIdAppCloudService safeIdAppCloudService, IAsyncRepository<Organisation> asyncOrganisationRepository)
    {
        _logger = logger;
        _emailService = emailService;
        _safeIdAppCloudService = safeIdAppCloudService;
        _asyncOrganisationRepository = asyncOrganisationRepository;
    }

    /// <summary>
    /// Emails the token as a QR image plus a link and, when the policy requires encryption, a
    /// second email carrying the password. A caller-supplied password is used as given, otherwise
    /// one is generated; a generated password is not returned to the caller.
    /// </summary>
    public async Task SendQrCode(OathOtpToken oathOtpToken, OathOtpTokenProduct oathOtpTokenProduct, Organisation organisation, EmailAddress emailAddress, OtpTokenPolicy otpTokenPolicy, string accountName, string userUuid, string? password = null)
    {
        if (organisation.SafeIdQrCodeEnabled)
        {
            SafeIdToken safeIdToken = new SafeIdToken(oathOtpToken, oathOtpTokenProduct, organisation, accountName, otpTokenPolicy, userUuid);

            // Generation happens only for encrypted policies; with QREncrypted false, any supplied
            // password is still passed to GetUrl unchanged.
            if (otpTokenPolicy.QREncrypted && password == null)
            {
                password = GenerateRandomPassword(otpTokenPolicy.QRPassLength, otpTokenPolicy.QRPassComplexity);
            }

            string url = safeIdToken.GetUrl(password);

            // Error-correction level Q, 10 pixels per module, quiet zone drawn;
            // GetQrCodeImageBase64String uses the same settings, so both paths render alike.
            QRCodeGenerator qrGenerator = new QRCodeGenerator();
            QRCodeData qrCodeData = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
            PngByteQRCode qrCode = new PngByteQRCode(qrCodeData);
            byte[] qrCodeBytes = qrCode.GetGraphic(10, true);

            // The doubled braces in the interpolated string emit literal braces, so the image
            // source is cid:{qrcode}, paired with the attachment registered under the key
            // "qrcode".
            EmailMessage tokenEmailmessage = new EmailMessage()
            {
                Content = 
                    $"<!DOCTYPE html><html>"+
                    $"<p>Dear {emailAddress.Name},</p>"+
                    $"<p>Please the find QR Code for your OTP token below. Alternatively please click the link below. If this does not work please copy and paste the link into your web browser."+ (otpTokenPolicy.QREncrypted? " Your QR Code password has been sent in a seperate email.":"") + "</p>"+
                    $"<p><a href=\"{url}\">{url}</a></p>"+
                    $"<img src=\"cid:{{qrcode}}\" width=\"800\" height=\"800\" alt=\"img\"/></html>" ,
                EmailImageAttachments = { { "qrcode", new EmailImageAttachment { ImageName = "qrcode", ImageFileExtension = "png", ImageBinaryData = qrCodeBytes } } },
                Subject = "SafeID Token QR Code",
                ToAddresses = { emailAddress }
            };
            // The token email goes first; if this send throws, the password email below is never
            // sent.
            await _emailService.Send(tokenEmailmessage, organisation.OrgId);

            // The password travels in its own message, apart from the QR email; HtmlEncode keeps
            // characters such as '<' or '&' from breaking the markup.
            if (otpTokenPolicy.QREncrypted)
            {
                EmailMessage passwordEmailMessage = new EmailMessage()
                {
                    Content = $"<!DOCTYPE html><html><p>Dear {emailAddress.Name},</p><p>Please find the password for your QR Code below. Your QR Code has been sent in a seperate email.</p><p>Password: {System.Web.HttpUtility.HtmlEncode(password)}<p/></html>",
                    Subject = "SafeID Token QR Code Password",
                    ToAddresses = { emailAddress }
                };
                await _emailService.Send(passwordEmailMessage, organisation.OrgId);
            }
        } 
        else
        {
            throw new ArgumentException("Organisation does not have SafeID QR Code enabled!");
        }
    }

    /// <summary>
    /// Returns the QR image as a base64 PNG instead of emailing it. Unlike SendQrCode there is no
    /// password parameter: an encrypted policy always gets a freshly generated password, returned
    /// in the result so the caller can deliver it. Password stays null otherwise.
    /// </summary>
    public GetQrCodeImageBase64StringResult GetQrCodeImageBase64String(OathOtpToken oathOtpToken, OathOtpTokenProduct oathOtpTokenProduct, Organisation organisation, string accountName, OtpTokenPolicy otpTokenPolicy, string userUuid)
    {
        if (organisation.SafeIdQrCodeEnabled)
        {
            string? qRPassword = null;
            SafeIdToken safeIdToken = new SafeIdToken(oathOtpToken, oathOtpTokenProduct, organisation, accountName, otpTokenPolicy, userUuid);

            if (otpTokenPolicy.QREncrypted)
            {
                qRPassword = GenerateRandomPassword(otpTokenPolicy.QRPassLength, otpTokenPolicy.QRPassComplexity);
            }

            string url = safeIdToken.GetUrl(qRPassword);

            QRCodeGenerator qrGenerator = new QRCodeGenerator();
            QRCodeData qrCodeData = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
            PngByteQRCode qrCode = new PngByteQRCode(qrCodeData);
            byte[] qrCodeBytes = qrCode.GetGraphic(10, true);

            // The PNG bytes are base64-encoded whole, with no data-URI prefix.
            return new GetQrCodeImageBase64StringResult()
            {
                QrCodeImageBase64String = Convert.ToBase64String(qrCodeBytes),
                Password = qRPassword
            };
        }
        else
        {
            throw new ArgumentException("Organisation does not have SafeID QR Code enabled!");
        }
    }

    /// <summary>
    /// One-time registration of the organisation with the SafeID App Service. Checks run in order:
    /// non-blank code, organisation exists, not already registered (OrganisationUuid null), icon
    /// and logo URLs set. Any failure throws ArgumentException before the cloud is contacted.
    /// </summary>
    public async Task RegisterStsWithSas(int orgId, string registrationCode)
    {
        if (String.IsNullOrWhiteSpace(registrationCode))
        {
            throw new ArgumentException("Registration Code cannot be empty!");
        }

        Organisation? organisation = await _asyncOrganisationRepository.GetByIdAsync(orgId);
        if (organisation == null)
        {
            throw new ArgumentException("Organisation does not exist!");
        }
        
        if (organisation.OrganisationUuid != null)
        {
            throw new ArgumentException("Organisation already registered with SafeID App Service");
        }

        if (String.IsNullOrWhiteSpace(organisation.ApplicationIconUrl) || String.IsNullOrWhiteSpace(organisation.ApplicationLogoUrl))
        {
            throw new ArgumentException("Organisation icon and/or logo URL must be set before registraiton");
        }

        // The organisation's UUID is minted here and handed to the cloud. It is stored locally
        // only after the cloud call succeeds, so a failed registration leaves OrganisationUuid
        // null and the checks above allow another attempt.
        Guid newOrganisationGuid = Guid.NewGuid();

        try
        {
            await _safeIdAppCloudService.CompleteOrganisationRegistration(registrationCode,newOrganisationGuid, organisation.Name, organisation.ApplicationLogoUrl, organisation.ApplicationIconUrl);
        }
        catch (ArgumentException argEx)
        {
            _logger.LogError(argEx, "Error occured during STS regisration with SAS");
            // ArgumentException is rethrown unchanged, keeping its own message and stack trace for
            // the caller.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error occured during STS regisration with SAS");
            // Any other failure is logged with full detail and replaced by a generic exception;
            // the original is not attached as the inner exception, so the log holds the details.
            throw new Exception("Error occured whilst trying to register SafeID Token Service with the SafeID App Service");
        }

        // Both fields are set together, so a newly registered organisation starts with the app
        // service enabled; UpdateAsync persists them.
        organisation.OrganisationUuid = newOrganisationGuid;
        organisation.SafeIdAppServiceEnabled = true;
        await _asyncOrganisationRepository.UpdateAsync(organisation);
    }

    /// <summary>
    /// Installs one token in the user's SafeID app through the cloud service. Registration is
    /// checked before the enabled flag, so an unregistered organisation gets the "not registered"
    /// error even when the flag is set. Password handling matches SendQrCode.
    /// </summary>
    public async Task PushTokenToSafeIdAppService(OathOtpToken oathOtpToken, OathOtpTokenProduct oathOtpTokenProduct, Organisation organisation, EmailAddress emailAddress, OtpTokenPolicy otpTokenPolicy, string accountName, string userUuid, string sasIdentity, string? password = null)
    {
        if (organisation.OrganisationUuid == null)
        {
            throw new ArgumentException("Organisation has not been registered with the SafeID App Service");
        }

        if (organisation.SafeIdAppServiceEnabled)
        {
            SafeIdToken safeIdToken = new SafeIdToken(oathOtpToken, oathOtpTokenProduct, organisation, accountName, otpTokenPolicy, userUuid);

            if (otpTokenPolicy.QREncrypted && password == null)
            {
                password = GenerateRandomPassword(otpTokenPolicy.QRPassLength, otpTokenPolicy.QRPassComplexity);
            }


            // The password goes into the app token, which is serialised to JSON and UTF-8 encoded
            // for InstallToken. The token is keyed by its ownership id and the caller's
            // sasIdentity.
            SafeIdAppToken safeIdAppToken = safeIdToken.GetSafeIdAppToken(password);

            await _safeIdAppCloudService.InstallToken(organisation.OrganisationUuid.Value, safeIdToken.TokenOwnershipId, sasIdentity, Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(safeIdAppToken)));
        
            // The password email is sent only after InstallToken returns, so a failed install
            // sends no password.
            if (otpTokenPolicy.QREncrypted)
            {
                EmailMessage passwordEmailMessage = new EmailMessage()
                {
                    Content = $"<!DOCTYPE html><html><p>Dear {emailAddress.Name},</p><p>Please find the password for your token below. Your Token has been sent to the SafeID App Service.</p><p>Password: {System.Web.HttpUtility.HtmlEncode(password)}<p/></html>",
                    Subject = "SafeID Token Password",
                    ToAddresses = { emailAddress }
                };
                await _emailService.Send(passwordEmailMessage, organisation.OrgId);
            }
        }
        else
        {
            throw new ArgumentException("Organisation does not have SafeID App service enabled!");
        }

    }

    /// <summary>
    /// Removes the token from every app without building a SafeIdToken. The ownership id is
    /// recomputed from the organisation UUID, user UUID and token id.
    /// </summary>
    public async Task RemoveTokenFromAllAppsInSafeIdAppService(Organisation organisation, string userUuid, int tokenId)
    {
        if (organisation.OrganisationUuid == null)
        {
            throw new ArgumentException("Organisation has not been registered with the SafeID App Service");
        }

        if (organisation.SafeIdAppServiceEnabled)
        {
            await _safeIdAppCloudService.RemoveTokenFromAllApps((Guid) organisation.OrganisationUuid, SafeIdToken.getTokenOwnershipId((Guid) organisation.OrganisationUuid, userUuid, tokenId));
        }
        else
        {
            throw new ArgumentException("Organisation does not have SafeID App service enabled!");
        }
    }

    /// <summary>
    /// Installs many tokens in one cloud call and maps each cloud result back to the caller's
    /// RequestId. Product, policy and organisation are shared across the batch; each install
    /// request supplies its own token, account, user, email and optional password.
    /// </summary>
    public async Task<List<SafeIdServiceBulkTokenResult>> BulkSafeIdAppTokenInstall(SafeIdServiceBulkInstallActionRequest request)
    {
        if (request.Organisation.OrganisationUuid == null)
        {
            throw new ArgumentException("Organisation has not been registered with the SafeID App Service");
        }

        if (request.Organisation.SafeIdAppServiceEnabled)
        {
            // Maps ownership id to RequestId for translating cloud results. Add throws on a
            // duplicate ownership id, ending the batch before the cloud call but after earlier
            // items' password emails have gone out.
            Dictionary<string, string> requestIdByTokenOwnershipId = new Dictionary<string, string>();

            SafeIdAppCloudServiceBulkInstallActionRequest cloudRequest = new SafeIdAppCloudServiceBulkInstallActionRequest((Guid) request.Organisation.OrganisationUuid);

            foreach(SafeIdServiceBulkInstallRequest installRequest in request.InstallRequests)
            {
                SafeIdToken safeIdToken = new SafeIdToken(installRequest.OathOtpToken, request.OathOtpTokenProduct, request.Organisation, installRequest.AccountName, request.OtpTokenPolicy, installRequest.UserUuid );

                if (request.OtpTokenPolicy.QREncrypted)
                {
                    // A generated password is written back onto the request object, so the caller
                    // can read it after the call.
                    if (installRequest.Password == null)
                    {
                        installRequest.Password = GenerateRandomPassword(request.OtpTokenPolicy.QRPassLength, request.OtpTokenPolicy.QRPassComplexity);
                    }

                    // Password emails go out inside the loop, one per token, before the bulk
                    // install runs, so users receive passwords even if that later call fails.
                    EmailMessage passwordEmailMessage = new EmailMessage()
                    {
                        Content = $"<!DOCTYPE html><html><p>Dear {installRequest.EmailAddress.Name},</p><p>Please find the password for your token below. Your Token has been sent to the SafeID App Service.</p><p>Password: {System.Web.HttpUtility.HtmlEncode(installRequest.Password)}<p/></html>",
                        Subject = "SafeID Token Password",
                        ToAddresses = { installRequest.EmailAddress }
                    };
                    await _emailService.Send(passwordEmailMessage, request.Organisation.OrgId);
                }
                
                SafeIdAppToken safeIdAppToken = safeIdToken.GetSafeIdAppToken(installRequest.Password);

                requestIdByTokenOwnershipId.Add(safeIdToken.TokenOwnershipId, installRequest.RequestId);

                cloudRequest.AddRequest(safeIdToken.TokenOwnershipId, installRequest.EmailAddress.Address, safeIdAppToken);
            }

            // The returned list follows the cloud's result order and count. Each result is mapped
            // through the dictionary; an ownership id absent from the batch would throw
            // KeyNotFoundException.
            List<SafeIdAppCloudServiceBulkTokenResult> safeIdAppCloudServiceBulkTokenResults = await _safeIdAppCloudService.BulkTokenInstall(cloudRequest);
            List<SafeIdServiceBulkTokenResult> safeIdServiceBulkTokenResults = new List<SafeIdServiceBulkTokenResult>();

            foreach(SafeIdAppCloudServiceBulkTokenResult safeIdAppCloudServiceBulkTokenResult in safeIdAppCloudServiceBulkTokenResults)
            {
                safeIdServiceBulkTokenResults.Add(new SafeIdServiceBulkTokenResult{ErrorMessage = safeIdAppCloudServiceBulkTokenResult.ErrorMessage,RequestId = requestIdByTokenOwnershipId[safeIdAppCloudServiceBulkTokenResult.TokenOwnershipId]});
            }

            return safeIdServiceBulkTokenResults;

        }
        else
        {
            throw new ArgumentException("Organisation does not have SafeID App service enabled!");
        }
    }

    /// <summary>
    /// Same pattern as the bulk install, without passwords or emails. Ownership ids are recomputed
    /// from organisation UUID, user UUID and token id, sent in one cloud call, and results are
    /// mapped back to RequestIds.
    /// </summary>
    public async Task<List<SafeIdServiceBulkTokenResult>> BulkSafeIdAppTokenRemoval(SafeIdServiceBulkRemovalActionRequest request)
    {
        if (request.Organisation.OrganisationUuid == null)
        {
            throw new ArgumentException("Organisation has not been registered with the SafeID App Service");
        }

        if (request.Organisation.SafeIdAppServiceEnabled)
        {
            Dictionary<string, string> requestIdByTokenOwnershipId = new Dictionary<string, string>();
            SafeIdAppCloudServiceBulkRemovalActionRequest cloudRequest = new SafeIdAppCloudServiceBulkRemovalActionRequest((Guid) request.Organisation.OrganisationUuid);
            
            foreach(SafeIdServiceBulkRemovalRequest removalRequest in request.RemovalRequests)
            {
                string tokenOwnershipId = SafeIdToken.getTokenOwnershipId((Guid) request.Organisation.OrganisationUuid, removalRequest.UserUUID, removalRequest.TokenId);
                // A repeated (user, token) pair yields the same ownership id, so Add throws
                // ArgumentException before anything is sent.
                requestIdByTokenOwnershipId.Add(tokenOwnershipId, removalRequest.RequestId);
                cloudRequest.AddRequest(tokenOwnershipId);

            }
            
            List<SafeIdAppCloudServiceBulkTokenResult> safeIdAppCloudServiceBulkTokenResults = await _safeIdAppCloudService.BulkTokenRemoval(cloudRequest);
            List<SafeIdServiceBulkTokenResult> safeIdServiceBulkTokenResults = new List<SafeIdServiceBulkTokenResult>();

            foreach(SafeIdAppCloudServiceBulkTokenResult safeIdAppCloudServiceBulkTokenResult in safeIdAppCloudServiceBulkTokenResults)
            {
                safeIdServiceBulkTokenResults.Add(new SafeIdServiceBulkTokenResult{ErrorMessage = safeIdAppCloudServiceBulkTokenResult.ErrorMessage,RequestId = requestIdByTokenOwnershipId[safeIdAppCloudServiceBulkTokenResult.TokenOwnershipId]});
            }

            return safeIdServiceBulkTokenResults;
        }
        else
        {
            throw new ArgumentException("Organisation does not have SafeID App service enabled!");
        }
    }


    /// <summary>
    /// Builds a password from per-class minimum counts plus randomly assigned extras, shuffles it,
    /// then replaces characters that break the repeat and sequence limits. The first six characters
    /// of qRPassComplexity must each be a digit, in this order: numerals, lowercase, uppercase,
    /// specials, sequence limit, repeat limit. A shorter string throws IndexOutOfRangeException; a
    /// non-digit throws FormatException. Example: length 12 with "111122" gives one character of
    /// each class plus 8 extras.
    /// </summary>
    public string GenerateRandomPassword(int qRPassLength, string qRPassComplexity)
    {
        int numberOfNumerals = int.Parse(qRPassComplexity[0].ToString());
        int numberOfLowerCaseChars = int.Parse(qRPassComplexity[1].ToString());
        int numberOfUpperCaseChars = int.Parse(qRPassComplexity[2].ToString());
        int numberOfSpecials = int.Parse(qRPassComplexity[3].ToString());
        int consecutiveLettersLimit = int.Parse(qRPassComplexity[4].ToString());
        int consecutiveTypesLimit = int.Parse(qRPassComplexity[5].ToString());

        // If the minimums exceed qRPassLength, this is negative and the loop below does nothing,
        // so the length equals the sum of the minimums; for example, length 3 with "111122" yields
        // 4 characters.
        int extraRandomChars = qRPassLength - (numberOfLowerCaseChars + numberOfNumerals + numberOfSpecials + numberOfUpperCaseChars);

        // Each extra character goes to one of the four classes with equal odds, since GetInt32's
        // upper bound is exclusive (0 to 3).
        for (int i = 0; i < extraRandomChars; i++)
        {
            
            switch (System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 4))
            {
                case 0:
                    numberOfNumerals++;
                    break;
                case 1:
                    numberOfLowerCaseChars++;
                    break;
                case 2:
                    numberOfUpperCaseChars++;
                    break;
                case 3:
                    numberOfSpecials++;
                    break;
            }

        }

        char[] numerals = new char[numberOfNumerals];
        for (int i = 0; i < numberOfNumerals; i++)
        {
            numerals[i] = RandomNumeral();
        }

        char[] lowerCase = new char[numberOfLowerCaseChars];
        for (int i = 0; i < numberOfLowerCaseChars; i++)
        {
            lowerCase[i] = RandomLowerCase();
        }

        char[] upperCase = new char[numberOfUpperCaseChars];
        for (int i = 0; i < numberOfUpperCaseChars; i++)
        {
            upperCase[i] = RandomUpperCase();
        }

        char[] specials = new char[numberOfSpecials];
        for (int i = 0; i < numberOfSpecials; i++)
        {
            specials[i] = RandomSpecial();
        }

        string numeralsStr = new string(numerals);
        string lowercaseStr = new string(lowerCase);
        string uppercaseStr = new string(upperCase);
        string specialsStr = new string(specials);

        // Classes are concatenated in fixed order and the shuffle spreads them out. Class counts
        // are final from here, because replacements keep each character's class.
        char[] potentialPasswordArray = (numeralsStr+lowercaseStr+uppercaseStr+specialsStr).ToCharArray();
        Shuffle(potentialPasswordArray);

        int currentConsecutiveLettersLength = 0;
        int currentConsecutiveTypesLength = 0;

        // Walks from the second character, comparing each with its already-settled predecessor; a
        // replaced character is re-checked against both rules until it passes. The run counters
        // carry across positions and reset whenever a pair fails their rule.
        for (int i = 1; i < potentialPasswordArray.Length; i++)
        {
            bool needsNewChar = false;
            do
            {
                needsNewChar = false;
                
                // first check: repeated consecutive chars
                if (potentialPasswordArray[i] == potentialPasswordArray[i-1])
                {
                    // The counter counts repeats beyond the first, so a run of identical
                    // characters may reach consecutiveTypesLimit in length. With limit 2, "aa" is
                    // kept and a third 'a' is replaced; with limit 0 or 1, every repeat is
                    // replaced.
                    if(currentConsecutiveTypesLength + 1 < consecutiveTypesLimit)
                    {
                        currentConsecutiveTypesLength++;
                    } else {
                        
                        // The replacement differs from this character, which equalled its
                        // predecessor, so on the retry this check passes and the counter resets.
                        potentialPasswordArray[i] = RandomReplacementChar(potentialPasswordArray[i]);
                        needsNewChar = true;
                    }      
                } else  
                {
                    currentConsecutiveTypesLength = 0;
                }
                
                // second check: consecutive letters, such as in abc or 123
                if (potentialPasswordArray[i] == potentialPasswordArray[i-1]+1 || potentialPasswordArray[i] == potentialPasswordArray[i-1]-1)
                {
                    // Compares code points, so pairs one apart in either direction count,
                    // including across classes such as '9' and ':'. Direction isn't tracked, so
                    // "aba" also counts as a run. With limit 2, "ab" is kept and a following 'c'
                    // is replaced.
                    if (currentConsecutiveLettersLength + 1 < consecutiveLettersLimit)
                    {
                        currentConsecutiveLettersLength++;
                    } else {
                        potentialPasswordArray[i] = RandomReplacementChar(potentialPasswordArray[i]);
                        needsNewChar = true;
                    }
                } else  
                {
                    currentConsecutiveLettersLength = 0;
                }
            } while (needsNewChar);

        }
        return new string(potentialPasswordArray);
    }

    private char RandomLowerCase()
    {
        // Code points 97 to 122, 'a' to 'z'; the upper bound is exclusive.
        return (char)System.Security.Cryptography.RandomNumberGenerator.GetInt32(97, 123);
    }

    private char RandomUpperCase()
    {
        
        // Code points 65 to 90, 'A' to 'Z'.
        return (char)System.Security.Cryptography.RandomNumberGenerator.GetInt32(65, 91);
    }

    private char RandomNumeral()
    {
        // Code points 48 to 57, '0' to '9'.
        return (char)System.Security.Cryptography.RandomNumberGenerator.GetInt32(48, 58);
    }

    private char RandomSpecial()
    {
        return specialChracters[System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, specialChracters.Length)];
    }
    
    /// <summary>
    /// Returns a random character from the same class as charToReplace, never charToReplace itself,
    /// which keeps the class counts set earlier. Specials are tested first, and a character outside
    /// all four classes falls back to a numeral (charType 0).
    /// </summary>
    private char RandomReplacementChar(char charToReplace)
    {
        char replacementChar = ' ';
        int charType = 0;
        if (specialChracters.Contains(charToReplace))
        {
            charType  = 3;
        } else if (charToReplace >= 'A' && charToReplace <= 'Z') {
            charType = 2;
        } else if (charToReplace >= '0' && charToReplace <= '9') {
            charType = 0;
        } else if (charToReplace >= 'a' && charToReplace <= 'z') {
            charType = 1;
        }

        // Redraws until the result differs; every class has more than one member, so a different
        // value is always possible.
        do {
            switch (charType)
            {
                case 0:
                    replacementChar = RandomNumeral();
                    break;
                case 1:
                    replacementChar = RandomLowerCase();
                    break;
                case 2:
                    replacementChar = RandomUpperCase();
                    break;
                case 3:
                    replacementChar = RandomSpecial();
                    break;
            }
        } while (replacementChar == charToReplace);
    return replacementChar;
    }

    /// <summary>
    /// Fisher–Yates shuffle in place: position i swaps with a random index from i to n−1, drawn
    /// from the cryptographic generator, so every ordering is equally likely. Arrays of length 0 or
    /// 1 are left untouched.
    /// </summary>
    private void Shuffle<T>(T[] array)
    {
        int n = array.Length;
        for (int i = 0; i < (n - 1); i++)
        {
            int r = i + System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, n - i);
            T t = array[r];
            array[r] = array[i];
            array[i] = t;
        }
    }
}
