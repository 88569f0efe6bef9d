/*
 * Assigns authentication tokens to users of an identity source by adding TokenAssignment rows, and
 * removes them again. The three NoPermissionsCheck methods find or import a token and add an
 * assignment at once. AssignRalmefenToken and UnassignRalmefenToken do more: they resolve the user
 * through the provider that matches the identity source's runtime type, run permission checks, and
 * write or delete the row. They then record the outcome in the activity log and raise
 * OnTaskProgress events, turning any exception into an error event instead of rethrowing it.
 * Private helpers parse a CSV token export into download records keyed to user UUIDs, build
 * WebAuthn client data and map credProtect names. Others draw random characters of a matching
 * class and shuffle arrays using RandomNumberGenerator.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.EventArguments;
using ApplicationCore.Exceptions;
using ApplicationCore.Interfaces;
using ApplicationCore.Specifications;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using ApplicationCore.Entities.Email;
using ApplicationCore.Enums;
using ApplicationCore.Requests;
using OtpNet;
using QRCoder;
using ZXing.QrCode;
using ApplicationCore.Results;
using DeviceId;
using Microsoft.IdentityModel.Tokens;

namespace ApplicationCore.Services
{
    public partial class UserTokenAssignmentService : IUserTokenAssignmentService
    {
        /// <summary>
        /// Looks up the RFID token by org, product type and serial, then adds an assignment for it.
        /// No permission check is made here, and neither the token's condition nor any existing
        /// assignment is consulted, so any such gating has to happen in the caller.
        /// </summary>
        public async Task<TokenAssignment> AssignRfidTokenNoPermissionsCheck(int orgId, int identitySourceId, string userUuid, string serialNumber, string pin, bool activated)
        {
            var token = await _asyncTokenRepository.FirstAsync(new TokenByOrgIdAndTokenProductTypeAndSerialSpecification(orgId, TokenProductType.RfidToken, serialNumber));

            // PinSetDate is stamped with the current UTC time even when pin is null or empty,
            // because nothing here inspects the pin.
            var toAdd = new TokenAssignment
            {
                TokenId = token.TokenId,
                IdentitySourceId = identitySourceId,
                IdentitySourceUserUuid = userUuid,
                Activated = activated,
                OrgId = orgId,
                TokenProductType = TokenProductType.RfidToken,
                AlternativeAssignmentProcess = false,
                Pin = pin,
                PinSetDate = DateTime.UtcNow
            };

            return await _asyncTokenAssignmentRepository.AddAsync(toAdd);
        }

        /// <summary>
        /// Unlike the Assign variants, this creates the token first through the import service from
        /// the serial and secret. It then assigns the new token's id, so the token row and the
        /// assignment row come from two separate calls.
        /// </summary>
        public async Task<TokenAssignment> RegisterDeviceFingerprintTokenNoPermissionsCheck(int orgId, int identitySourceId, string userUuid, string serialNumber, byte[] secret, string pin, bool activated)
        {
            var deviceFingerprintToken = await _tokenImportService.ImportDeviceFingerprintTokenNoPermissionsCheck(orgId, serialNumber, secret);

            var toAdd = new TokenAssignment
            {
                TokenId = deviceFingerprintToken.TokenId,
                IdentitySourceId = identitySourceId,
                IdentitySourceUserUuid = userUuid,
                Activated = activated,
                OrgId = orgId,
                TokenProductType = TokenProductType.DeviceFingerprintToken,
                AlternativeAssignmentProcess = false,
                Pin = pin,
                PinSetDate = DateTime.UtcNow
            };

            return await _asyncTokenAssignmentRepository.AddAsync(toAdd);
        }

        public async Task<TokenAssignment> AssignDeviceFingerprintTokenNoPermissionsCheck(int orgId, int identitySourceId, string userUuid, string serialNumber,
            string pin,
            bool activated)
        {
            // Filters on DeviceFingerprintToken, so a serial that exists only as an RFID token in
            // the same org does not match here.
            var token = await _asyncTokenRepository.FirstAsync(new TokenByOrgIdAndTokenProductTypeAndSerialSpecification(orgId, TokenProductType.DeviceFingerprintToken, serialNumber));

            var toAdd = new TokenAssignment
            {
                TokenId = token.TokenId,
                IdentitySourceId = identitySourceId,
                IdentitySourceUserUuid = userUuid,
                Activated = activated,
                OrgId = orgId,
                TokenProductType = TokenProductType.DeviceFingerprintToken,
                AlternativeAssignmentProcess = false,
                Pin = pin,
                PinSetDate = DateTime.UtcNow
            };

            return await _asyncTokenAssignmentRepository.AddAsync(toAdd);
        }

        /// <summary>
        /// Runs the full assignment in order: identity source, provider user, permission on the
        /// user, token lookup, permission on the token, condition and single-user checks, pin
        /// policy, save, optional pin email, log. Failures inside the try never reach the caller;
        /// they become an activity log entry plus a Finished, Error progress event.
        /// </summary>
        public async Task AssignRalmefenToken(RalmefenTokenAssignmentRequest request)
        {
            // upn starts as the raw request.UserId and serialNumber as a placeholder, so the catch
            // blocks have something to log when a failure happens before the user or token is
            // resolved.
            var upn = request.UserId;
            var serialNumber = "UNKNOWN";

            try
            {
                // Get Identity Source Request
                var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(request.IdentitySourceId);
                if (identitySource == null)
                {
                    throw new ArgumentException("Identity source does not exist");
                }

                // Get User Request
                IObjectAuthPropertyCheck user = null;
                // Each provider branch replaces upn with that provider's login name and sets user.
                // A null lookup leaves user null for the check below, and an unhandled source type
                // throws NotImplementedException, which the general catch logs.
                switch (identitySource)
                {
                    case AzureAdIdentitySource azureAdIdentitySource:
                        {
                            var adUser = await _azureADService.GetUserFromAzureByIdV2(azureAdIdentitySource, request.UserId);
                            if (adUser != null)
                            {
                                upn = adUser.Upn;
                                user = adUser;
                            }
                            break;
                        }
                    case OktaIdentitySource oktaIdentitySource:
                        {
                            var oktaUser = await _oktaService.GetOktaUser(oktaIdentitySource, request.UserId);
                            if (oktaUser != null)
                            {
                                upn = oktaUser.Profile.Login;
                                user = oktaUser;
                            }

                            break;
                        }
                    case SalesForceIdentitySource salesForceIdentitySource:
                        {
                            var salesForceUser = await _salesForceService.GetSalesForceUser(salesForceIdentitySource, request.UserId);
                            if (salesForceUser != null)
                            {
                                upn = salesForceUser.Username;
                                user = salesForceUser;
                            }

                            break;
                        }
                    case LocalIdentitySource localIdentitySource:
                        {
                            // Local user ids are numeric, so a non-numeric UserId makes int.Parse
                            // throw FormatException and the request ends in the general catch.
                            var localUser = await _asyncUserRepository.GetByIdAsync(int.Parse(request.UserId));
                            if (localUser != null)
                            {
                                upn = localUser.UserName;
                                user = localUser;
                            }

                            break;
                        }
                    default:
                        throw new NotImplementedException();
                }

                if (user == null)
                {
                    throw new ArgumentException("User not found");
                }

                // Authorization Check
                if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, user, "ASN"))
                {
                    throw new AuthorizationException("You are not authorized to assign Tokens to this user");
                }

                // Get Token Request

                Token token;
                // A supplied TokenId takes precedence; only without it is the token found by
                // serial, and that lookup is scoped to request.OrgId.
                if (request.TokenId != null)
                {
                    token = await _asyncTokenRepository.FirstOrDefaultAsync(
                    new TokenWithTokenConditionAndProductSpecification(request.TokenId.Value));
                }
                else
                {
                    token = await _asyncTokenRepository.FirstOrDefaultAsync(
                        new TokenWithTokenConditionAndProductSpecification(request.OrgId, request.SerialNumber));
                }

                if (token == null)
                {
                    throw new ArgumentException("Token not found");
                }

                // From here on, failure log lines name the token's real serial instead of the
                // placeholder.
                serialNumber = token.SerialNumber;

                // Authorization Check
                if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, token, "ASN"))
                {
                    throw new AuthorizationException("You are not authorized to allocate Tokens from this Token Store");

                }
                OnTaskProgress(this, new ProgressEventArgs { Finished = false, Message = "Token found" });


                // A token with no condition counts as assignable; only a condition whose
                // CanBeAssigned is false blocks the assignment.
                if (token.TokenCondition != null && !token.TokenCondition.CanBeAssigned)
                {
                    throw new ApplicationException("This token cannot be assigned as its current condition is set to " +
                                                    token.TokenCondition.Name);
                }

                // With OneUserPerIdentitySourceToken set, any existing assignment of this token
                // within the same identity source blocks a new one. Assignments under other
                // identity sources are not counted.
                if (identitySource.OneUserPerIdentitySourceToken)
                {
                    var assignAlreadyExists = await _asyncTokenAssignmentRepository.CountAsync(new TokenAssignmentByIdentitySourceIdAndTokenIdSpecification(identitySource.IdentitySourceId, token.TokenId));
                    if (assignAlreadyExists > 0)
                    {
                        throw new AuthorizationException("Token already assigned!");
                    }
                }

                // Assign token
                var tokenAssignment = new TokenAssignment
                {
                    TokenId = token.TokenId,
                    IdentitySourceId = identitySource.IdentitySourceId,
                    IdentitySourceUserUuid = user.GetAuthObjectId(),
                    Activated = true,
                    OrgId = identitySource.OrgId,
                    TokenProductType = token.TokenProduct.TokenProductType,
                    AlternativeAssignmentProcess = false,
                };



                // Set Pin if Provided
                if (!string.IsNullOrWhiteSpace(request.Pin))
                {
                    // Pin fields are filled only for a non-blank pin. Otherwise Pin stays unset,
                    // and the policy check below decides whether that is acceptable.
                    tokenAssignment.Pin = request.Pin;
                    tokenAssignment.PinSetDate = DateTime.UtcNow;
                    tokenAssignment.PinChangeAtNextLogin = request.PinChangeAtNextLogin;
                }

                // The policy check runs before AddAsync, so a non-compliant pin leaves nothing
                // saved and surfaces through the general catch.
                var pinResult = await _tokenPinService.CheckPinPolicyCompliance(tokenAssignment);

                if (!pinResult.Compliant)
                {
                    throw new ArgumentException("PIN provided does not comply with policy. " + pinResult.ErrorMessage);
                    
                }

                await _asyncTokenAssignmentRepository.AddAsync(tokenAssignment);

                // The email is sent only after the row is saved. A product type outside the three
                // named below throws NotImplementedException at that point, so the catch logs a
                // failure even though the assignment already exists.
                if (request.EmailPin)
                {
                    string tokenProductName;
                    switch (token.TokenProduct.TokenProductType)
                    {
                        case TokenProductType.RfidToken:
                            tokenProductName = "RFID";
                            break;
                        case TokenProductType.DeviceFingerprintToken:
                            tokenProductName = "Device Fingerprint";
                            break;
                        case TokenProductType.GridCardToken:
                            tokenProductName = "Grid Card";
                            break;
                        default:
                            throw new NotImplementedException();
                    }
                    var em = new EmailMessage();
                    // The greeting uses the first space-separated word of EmailName, so "Support
                    // Desk" becomes "Support". Every inserted value is HTML-encoded before it goes
                    // into the message body.
                    em.Content =
                        $"<!DOCTYPE html><html><p>Dear {WebUtility.HtmlEncode(request.EmailName.Split(" ")[0])}," +
                        $"</p><p>A {tokenProductName} Token has been assigned to your account ({WebUtility.HtmlEncode(upn)}). Please find your Pin below</p>" +
                        $"<p>Pin: {WebUtility.HtmlEncode(request.Pin)}</p>";
                    em.Subject = "SafeID Token Service - " + tokenProductName + " Pin";
                    em.ToAddresses.Add(new EmailAddress { Address = request.Email, Name = request.EmailName });
                    await _emailService.Send(em, identitySource.OrgId);
                }

                // The success entry is logged under request.OrgId, while the assignment itself was
                // stored under the identity source's OrgId.
                await _activityLogService.Log(request.OrgId, request.NameOfUserMakingRequest, upn,
                    request.IdentitySourceId, request.ServiceType, $"Token {serialNumber} assigned to user {upn}",
                    ErrorType.Success, ActivityType.AssignToken);

                OnTaskProgress(this, new ProgressEventArgs
                {
                    Finished = true,
                    Message = $"Token {token.SerialNumber} has been successfully assigned to user {upn}"
                });
            }
            catch (LicenseException licenseException)
            {
                // This catch must come before the general one so that license failures get
                // InsufficientLicensesError instead of the type chosen by
                // GetErrorTypeFromException.
                await _activityLogService.Log(request.OrgId, request.NameOfUserMakingRequest, upn,
                    request.IdentitySourceId, request.ServiceType, $"Token {serialNumber} was not assigned to user {upn}. {licenseException.Message}",
                    ErrorType.InsufficientLicensesError,
                    ActivityType.AssignToken);

                OnTaskProgress(this, new ProgressEventArgs
                {
                    Finished = true,
                    Message = licenseException.Message,
                    Error = true
                });
            }
            catch (Exception exception)
            {
                // upn and serialNumber hold whatever had been resolved when the failure happened,
                // so early failures log the request's user id and the placeholder serial.
                await _activityLogService.Log(request.OrgId, request.NameOfUserMakingRequest, upn,
                    request.IdentitySourceId, request.ServiceType, $"Token {serialNumber} was not assigned to user {upn}. {exception.Message}",
                    GetErrorTypeFromException(exception),
                    ActivityType.AssignToken);

                OnTaskProgress(this, new ProgressEventArgs
                {
                    Finished = true,
                    Message = "Error: " + exception.Message,
                    Error = true
                });
            }
        }


        /// <summary>
        /// Removes one assignment, located either by TokenAssignmentId or by a preloaded
        /// TokenAssignment. It checks licenses and the USN permission on the user first, then
        /// deletes the row and leaves the token itself in place. Like the assign path, it reports
        /// errors through the log and progress events rather than throwing.
        /// </summary>
        public async Task UnassignRalmefenToken(RalmefenTokenUnassignmentRequest request)
        {
            // Both start null, so a failure before the user or token is resolved logs empty values
            // in the message.
            string serialNumber = null;
            string upn = null;

            OnTaskProgress(this, new ProgressEventArgs { Finished = false, Message = $"Started Unassignment Process" });

            try
            {
                if (request.TokenAssignmentId is not null)
                {
                    // A supplied id wins: the assignment is reloaded and request.IdentitySourceId
                    // is overwritten with the assignment's own source, so the user lookup and the
                    // logs use that source.
                    request.TokenAssignment = await _asyncTokenAssignmentRepository.GetByIdAsync(request.TokenAssignmentId.Value);
                    request.IdentitySourceId = request.TokenAssignment.IdentitySourceId;
                }

                // Fails only when neither an assignment nor its id was supplied.
                if (request.TokenAssignment is null && request.TokenAssignmentId is null)
                {
                    throw new ArgumentException("Token assignment or token assignment id not provided in request");
                }


                // Check we have enough licences to perform the request
                if (!await _licenseService.DoesOrganisationHaveEnoughLicenses(
                        request.OrgId,
                        request.ServiceType == ServiceType.AdminConsole ? LicenseType.AdminConsoleApiRequest : LicenseType.TokenManagementApiRequest))
                {
                    throw new LicenseException();
                }

                if (request.AzureAdIdentitySource is null)
                {
                    // Whatever identity source the id resolves to is stored in this property, and
                    // the switch below dispatches on its runtime type, not on its name.
                    request.AzureAdIdentitySource = await _asyncIdentitySourceRepository.GetByIdAsync(request.IdentitySourceId);
                }

                // With an assignment, the user is found by its stored IdentitySourceUserUuid;
                // without one, by request.Upn. Local identity sources have no branch here, so they
                // reach NotImplementedException.
                switch (request.AzureAdIdentitySource)
                {
                    case AzureAdIdentitySource azureAdIdentitySource:
                        {
                            var adUser = request.TokenAssignment != null ? await _azureADService.GetUserFromAzureById(azureAdIdentitySource, request.TokenAssignment.IdentitySourceUserUuid) : await _azureADService.GetUserFromAzureAD(azureAdIdentitySource, request.Upn);
                            if (adUser == null)
                            {
                                throw new ArgumentException("AD User not found");
                            }

                            upn = adUser.Upn;

                            if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, adUser, "USN"))
                            {
                                throw new AuthorizationException("You are not authorized to unassign Tokens from this user");
                            }
                        }

                        break;
                    case OktaIdentitySource oktaIdentitySource:
                        var oktaUser = request.TokenAssignment != null ? await _oktaService.GetOktaUser(oktaIdentitySource, request.TokenAssignment.IdentitySourceUserUuid) : await _oktaService.GetOktaUserByLogin(oktaIdentitySource, request.Upn);

                        if (oktaUser == null)
                        {
                            throw new ArgumentException("User not found");
                        }

                        upn = oktaUser.Profile.Login;

                        if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, oktaUser, "USN"))
                        {
                            throw new AuthorizationException("You are not authorized to unassign Tokens from this user");
                        }
                        break;
                    case SalesForceIdentitySource salesForceIdentitySource:
                        // The lookup by username returns a wrapper, so its SalesForceUser is taken
                        // for the null and permission checks.
                        var salesforceUser = request.TokenAssignment != null ? await _salesForceService.GetSalesForceUser(salesForceIdentitySource, request.TokenAssignment.IdentitySourceUserUuid) : (await _salesForceService.GetSalesForceUserByUsername(salesForceIdentitySource, request.Upn)).SalesForceUser;

                        if (salesforceUser == null)
                        {
                            throw new ArgumentException("User not found");
                        }

                        upn = salesforceUser.Username;

                        if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, salesforceUser, "USN"))
                        {
                            throw new AuthorizationException("You are not authorized to unassign Tokens from this user");
                        }

                        break;
                    default:
                        throw new NotImplementedException();
                }

                if (request.Token == null)
                {
                    // When no token was supplied, it is loaded from the assignment's TokenId only
                    // so that the serial can be logged.
                    request.Token = await _asyncTokenRepository.GetByIdAsync(request.TokenAssignment.TokenId);
                }

                serialNumber = request.Token.SerialNumber;

                // Update Database
                if (request.TokenAssignment != null)
                {
                    // Deleting removes only the assignment row; the token remains and can be
                    // assigned again.
                    await _asyncTokenAssignmentRepository.DeleteAsync(request.TokenAssignment);
                }
                else
                {
                    throw new ArgumentException("Token not assigned to user!");
                }

                await _activityLogService.Log(request.OrgId, request.NameOfUserMakingRequest, upn,
                    request.IdentitySourceId, request.ServiceType, $"Token {serialNumber} was uassigned from user {upn}",
                    ErrorType.Success, ActivityType.UnassignToken);

                OnTaskProgress(this, new ProgressEventArgs { Finished = true, Message = "Token Unassignment Complete" });
            }
            catch (LicenseException licenseException)
            {
                await _activityLogService.Log(request.OrgId, request.NameOfUserMakingRequest, upn,
                    request.IdentitySourceId, request.ServiceType, $"Token {serialNumber} was not uassigned from user {upn}. {licenseException.Message}",
                    ErrorType.InsufficientLicensesError,
                    ActivityType.UnassignToken);

                OnTaskProgress(this, new ProgressEventArgs
                {
                    Finished = true,
                    Message = licenseException.Message,
                    Error = true
                });
            }
            catch (Exception exception)
            {
                await _activityLogService.Log(request.OrgId, request.NameOfUserMakingRequest, upn, request.IdentitySourceId,
                    request.ServiceType, $"Token {serialNumber} was not uassigned from user {upn}. {exception.Message}",
                    GetErrorTypeFromException(exception),
                    ActivityType.UnassignToken);

                OnTaskProgress(this,
                    new ProgressEventArgs { Finished = true, Message = "Error: " + exception.Message, Error = true });
            }
        }

        private static string GetEntraFidoClientDataJson(string challenge)
        {
            // Anonymous type properties serialize in declaration order, giving type, challenge and
            // origin. For example, challenge "abc" yields
            // {"type":"webauthn.create","challenge":"abc","origin":...}. The camelCase policy
            // leaves these already-lowercase names unchanged.
            var entraFidoClientData = new { type = "webauthn.create", challenge, origin = "https://login.microsoft.com" };

            return JsonSerializer.Serialize(entraFidoClientData,
                new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        }

        private static FidoCredProtectPolicy GetCredProtectPolicyFromWebAuthnString(string webAuthnCredProtectString)
        {
            // The match is exact and case-sensitive, so any other spelling or an unknown value
            // throws ArgumentException.
            switch (webAuthnCredProtectString)
            {
                case "userVerificationOptional":
                    return FidoCredProtectPolicy.Optional;
                case "userVerificationOptionalWithCredentialIDList":
                    return FidoCredProtectPolicy.OptionalWithCredentialIDList;
                case "userVerificationRequired":
                    return FidoCredProtectPolicy.Required;
                default:
                    throw new ArgumentException("Unknown credential protection policy!");
            }
        }

        /// <summary>
        /// Parses a CSV whose first line is the header and whose remaining lines are split on "\n".
        /// Header names map to column positions case-insensitively. Each data row becomes an
        /// AzureDownloadToken, and afterwards the user UUIDs are filled in through a single batched
        /// UPN lookup.
        /// </summary>
        private async Task<List<AzureDownloadToken>> GetEntraDownloadTokensUsingCsv(AzureAdIdentitySource azureAdIdentitySource, string csvString)
        {
            var azureDownloadTokens = new List<AzureDownloadToken>();

            Dictionary<string, int> headerRowIndexMapping = null;
            var rows = csvString.Trim().Split("\n");

            for (int i = 0; i < rows.Length; i++)
            {
                if (i == 0)
                {
                    // The header is split on plain commas with no quote handling, so header names
                    // cannot contain commas.
                    var headerRow = rows[i].Trim().Split(",");

                    headerRowIndexMapping = GetArrayIndexByColumnNameFromHeaderRowValues(headerRow);
                }
                else
                {
                    var columnIndex = 0;
                    // The value array is sized to the header, so a data row with more fields than
                    // the header throws IndexOutOfRangeException.
                    var columnValues = new string[headerRowIndexMapping.Count];
                    var row = rows[i];

                    var inQuotes = false;
                    var columnIndexValue = "";
                    // A comma outside quotes ends a field, and quote characters toggle quoting and
                    // are dropped. For example, a,"b,c",d yields a, b,c and d as three values.
                    for (int j = 0; j < row.Length; j++)
                    {
                        if (row[j] == ',' && !inQuotes)
                        {
                            columnValues[columnIndex] = columnIndexValue;
                            columnIndex++;
                            columnIndexValue = "";
                        }
                        else
                        {
                            if (row[j] == '"')
                            {
                                if (inQuotes)
                                {
                                    inQuotes = false;
                                }
                                else
                                {
                                    inQuotes = true;
                                }
                            }
                            else
                            {
                                columnIndexValue += row[j].ToString();
                            }
                        }
                    }

                    // The final field has no trailing comma, so it is stored after the loop ends.
                    columnValues[columnIndex] = columnIndexValue;

                    // The header must contain displayName, enabled, upn, serialNumber, model,
                    // manufacturer and timeInterval, or the lookup throws KeyNotFoundException.
                    // enabled must parse with bool.Parse, and timeInterval must parse with
                    // int.Parse.
                    var azureDownloadToken = new AzureDownloadToken
                    {
                        DisplayName = columnValues[headerRowIndexMapping["displayName"]],
                        Enabled = bool.Parse(columnValues[headerRowIndexMapping["enabled"]]),
                        Upn = columnValues[headerRowIndexMapping["upn"]],
                        SerialNumber = columnValues[headerRowIndexMapping["serialNumber"]],
                        Model = columnValues[headerRowIndexMapping["model"]],
                        Manufacturer = columnValues[headerRowIndexMapping["manufacturer"]],
                        TimeInterval = int.Parse(columnValues[headerRowIndexMapping["timeInterval"]])
                    };

                    azureDownloadTokens.Add(azureDownloadToken);
                }
            }

            // One call resolves every UPN at once instead of one request per row.
            var uuidByUpnMap =
                await _azureADService.GetUuidByUpnMapByUpns(azureAdIdentitySource,
                    azureDownloadTokens.Select(x => x.Upn).ToList());

            foreach (var azureDownloadToken in azureDownloadTokens)
            {
                azureDownloadToken.UserUuid = uuidByUpnMap[azureDownloadToken.Upn];
            }

            return azureDownloadTokens;
        }

        private static Dictionary<string, int> GetArrayIndexByColumnNameFromHeaderRowValues(
            string[] rowValues)
        {
            // Matching ignores case, so "UPN" and "upn" are the same key. A header containing both
            // makes Add throw ArgumentException.
            var dict = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
            for (var i = 0; i < rowValues.Length; i++)
            {
                dict.Add(rowValues[i], i);
            }

            return dict;

        }

        private char RandomLowerCase()
        {
            // GetInt32's upper bound is exclusive, hence the + 1 so that 'z' can be drawn; the
            // same applies to the next two helpers.
            return (char)RandomNumberGenerator.GetInt32('a', 'z' + 1);
        }

        private char RandomUpperCase()
        {
            return (char)RandomNumberGenerator.GetInt32('A', 'Z' + 1);
        }

        private char RandomNumeral()
        {
            return (char)RandomNumberGenerator.GetInt32('0', '9' + 1);
        }

        private char RandomSpecial()
        {
            // Draws uniformly from the specialChracters table.
            return specialChracters[RandomNumberGenerator.GetInt32(0, specialChracters.Length)];
        }

        /// <summary>
        /// Returns a different character of the same class as the input: digit for digit, upper for
        /// upper, lower for lower, special for special. For example, 'a' becomes another lowercase
        /// letter.
        /// </summary>
        private char RandomReplacementChar(char charToReplace)
        {
            var newChar = ' ';

            //3 = special, 1 = upper, 0 = numeral, 2 = lower
            var charType = 0;

            // The special table is tested first. A character in none of the four classes keeps
            // charType 0 and is replaced by a digit.
            if (specialChracters.Contains(charToReplace))
            {
                charType = 3;
            }
            else if (charToReplace >= 'A' && charToReplace <= 'Z')
            {
                charType = 1;
            }
            else if (charToReplace >= '0' && charToReplace <= '9')
            {
                charType = 0;
            }
            else if (charToReplace >= 'a' && charToReplace <= 'z')
            {
                charType = 2;
            }

            // Draws again until the result differs from the input. Every class has more than one
            // member, so the loop always ends.
            do
            {
                switch (charType)
                {
                    case 0:
                        newChar = RandomNumeral();
                        break;
                    case 1:
                        newChar = RandomUpperCase();
                        break;
                    case 2:
                        newChar = RandomLowerCase();
                        break;
                    case 3:
                        newChar = RandomSpecial();
                        break;
                }
            } while (newChar == charToReplace);

            return newChar;
        }

        /// <summary>
        /// Fisher–Yates shuffle in place: position i swaps with a random index from i to n − 1.
        /// With n = 4, i = 0 draws r from 0 to 3. Arrays of length 0 or 1 are left unchanged.
        /// </summary>
        private void Shuffle<T>(T[] array)
        {
            int n = array.Length;
            for (int i = 0; i < n - 1; i++)
            {
                int r = i + RandomNumberGenerator.GetInt32(0, n - i);
                T t = array[r];
                array[r] = array[i];
                array[i] = t;
            }
        }

        /// <summary>
        /// Serves both RandomSpecial and the class test in RandomReplacementChar, so editing it
        /// changes both which characters are generated and which count as special.
        /// </summary>
        private static readonly char[] specialChracters = { '!', '"', '#', '$', '%', '&', '\'', '(', ')', '*', '+', ',', '-', '.', '/', ':', ';', '<', '=', '>', '?', '@', '[', '\\', ']', '_', '{', '}' };

    }
}
