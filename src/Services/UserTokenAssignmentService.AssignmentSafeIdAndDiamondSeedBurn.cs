/*
 * Provides the token-assignment actions (QR code display, QR code email, token activation, and
 * installing or removing a token in the SafeID app) and builds seed-burn requests for Azure
 * Diamond tokens. Each action loads the token assignment by id, then its identity source, and
 * switches on the concrete identity source type to build the matching provider request for a
 * sibling method of this partial class. Azure assignments take one of two routes, chosen by the
 * assignment's AlternativeAssignmentProcess flag. The two seed-burn builders first check the
 * directory, licences and permissions, then produce a SHA-1, 30-second-step seed from random
 * bytes, a new software OATH method or a scanned QR code.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Entities.AzureAuthenticationMethods;
using ApplicationCore.Enums;
using ApplicationCore.Enums.Diamond;
using ApplicationCore.Exceptions;
using ApplicationCore.Helpers;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Specifications;
using System.Drawing;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web;
using ZXing;
using ZXing.CoreCompat.System.Drawing;

namespace ApplicationCore.Services;

public partial class UserTokenAssignmentService : IUserTokenAssignmentService
{
    public async Task GenerateQrCode(TokenAssignmentQrCodeRequest qrCodeRequest)
    {
        // The assignment supplies the identity source id, the token id and the user's id in that
        // directory; none of these are carried on the incoming request itself.
        var tokenAssignment = await _asyncTokenAssignmentRepository.GetByIdAsync(qrCodeRequest.TokenAssingmentId);
        var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(tokenAssignment.IdentitySourceId);

        // A null identity source matches none of the type patterns, so it ends in the default
        // branch just as an unsupported directory type does.
        switch (identitySource)
        {
            case AzureAdIdentitySource:
            {
                // The standard Azure route hands off a fully built request. The alternative route
                // passes the directory entity and the assignment directly to the software OATH
                // handler instead.
                if (!tokenAssignment.AlternativeAssignmentProcess)
                {
                    // Only the Azure request takes AzureKeyVaultId in its constructor. The Okta
                    // and SalesForce requests below are built from the same caller fields without
                    // it.
                    var request = new AzureAdTokenSafeIdQrCodeRequest(qrCodeRequest.ServiceType,
                        qrCodeRequest.NameOfUserMakingRequest,
                        qrCodeRequest.UserIdMakingRequest,
                        qrCodeRequest.AzureKeyVaultId)
                    {
                        IdentitySourceId = identitySource.IdentitySourceId,
                        RequestId = qrCodeRequest.RequestId,
                        PermissionsClaimValue = qrCodeRequest.PermissionsClaimValue,
                        OrgId = identitySource.OrgId,
                        TokenId = tokenAssignment.TokenId,
                        UserUuid = tokenAssignment.IdentitySourceUserUuid
                    };

                    await GenerateAdTokenSafeIdQrCode(request);

                }
                else
                {
                    // The cast cannot fail here, because this case was only entered after the type
                    // pattern matched AzureAdIdentitySource.
                    await GenerateAdSoftwareOathTokenQrCode((AzureAdIdentitySource)identitySource,
                        qrCodeRequest.PermissionsClaimValue, tokenAssignment);
                }

                break;
            }

            case OktaIdentitySource:
            {
                // IdentitySourceUserUuid from the assignment becomes OktaUserId here. The Azure
                // branch maps the same value to UserUuid, and the SalesForce branch maps it to
                // SalesForceUserId.
                var request = new OktaTokenSafeIdQrCodeRequest(qrCodeRequest.ServiceType,
                    qrCodeRequest.NameOfUserMakingRequest,
                    qrCodeRequest.UserIdMakingRequest)
                {
                    IdentitySourceId = identitySource.IdentitySourceId,
                    RequestId = qrCodeRequest.RequestId,
                    PermissionsClaimValue = qrCodeRequest.PermissionsClaimValue,
                    OrgId = identitySource.OrgId,
                    TokenId = tokenAssignment.TokenId,
                    OktaUserId = tokenAssignment.IdentitySourceUserUuid
                };

                await GenerateOktaSafeIdQrCode(request);
                break;
            }

            case SalesForceIdentitySource:
            {
                var request = new SalesForceTokenSafeIdQrCodeRequest(qrCodeRequest.ServiceType,
                    qrCodeRequest.NameOfUserMakingRequest,
                    qrCodeRequest.UserIdMakingRequest)
                {
                    IdentitySourceId = identitySource.IdentitySourceId,
                    RequestId = qrCodeRequest.RequestId,
                    PermissionsClaimValue = qrCodeRequest.PermissionsClaimValue,
                    OrgId = identitySource.OrgId,
                    TokenId = tokenAssignment.TokenId,
                    SalesForceUserId = tokenAssignment.IdentitySourceUserUuid
                };

                await GenerateSalesForceSafeIdQrCode(request);
                break;
            }

            default:
                throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Activation is handled only for Azure directories. Any other directory type, or a missing
    /// one, raises NotSupportedException.
    /// </summary>
    public async Task Activate(TokenAssignmentActivationRequest activationRequest)
    {
        var tokenAssignment = await _asyncTokenAssignmentRepository.GetByIdAsync(activationRequest.TokenAssingmentId);

        var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(tokenAssignment.IdentitySourceId);

        switch (identitySource)
        {
            case AzureAdIdentitySource azure:
            {
                // The token is loaded with its TokenProduct so that the manufacturer, model and
                // product names can be copied into the activation request.
                var token = await _asyncTokenRepository.SingleAsync(new TokenWithTokenProductSpecification(tokenAssignment.TokenId));
                
                // The user is looked up live in Azure by the stored user id, because activation
                // identifies the user by UPN rather than by that id.
                var user = await _azureADService.GetUserFromAzureById(azure, tokenAssignment.IdentitySourceUserUuid);

                // SyncRequired is always false for activations started from an assignment. The
                // token is identified by its serial number together with the product names.
                var request = new TokenActivationRequest(activationRequest.ServiceType,
                    activationRequest.NameOfUserMakingRequest,
                    activationRequest.UserIdMakingRequest,
                    activationRequest.AzureKeyVaultId)
                {
                    IdentitySourceId = azure.IdentitySourceId,
                    RequestId = activationRequest.RequestId,
                    PermissionsClaimValue = activationRequest.PermissionsClaimValue,
                    OrgId = azure.OrgId,
                    Identifier = user.Upn!,
                    ManufacturerName = token.TokenProduct.ManufacturerName,
                    ModelName = token.TokenProduct.ModelName,
                    ProductName = token.TokenProduct.ProductName,
                    SerialNumber = token.SerialNumber,
                    SyncRequired = false
                };

                await ActivateToken(request);

                break;
            }

            default:
                throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Follows the same dispatch as GenerateQrCode. Each provider request also carries the
    /// recipient Email and EmailName, which are taken from the caller's request rather than from
    /// the assignment.
    /// </summary>
    public async Task EmailQrCode(TokenAssignmentQrCodeEmailRequest qrCodeEmailRequest)
    {
        var tokenAssignment = await _asyncTokenAssignmentRepository.GetByIdAsync(qrCodeEmailRequest.TokenAssingmentId);

        var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(tokenAssignment.IdentitySourceId);

        switch (identitySource)
        {
            case AzureAdIdentitySource:
            {
                if (!tokenAssignment.AlternativeAssignmentProcess)
                {
                    var request = new AzureAdTokenSafeIdQrCodeEmailRequest(qrCodeEmailRequest.ServiceType,
                        qrCodeEmailRequest.NameOfUserMakingRequest,
                        qrCodeEmailRequest.UserIdMakingRequest,
                        qrCodeEmailRequest.AzureKeyVaultId)
                    {
                        IdentitySourceId = identitySource.IdentitySourceId,
                        RequestId = qrCodeEmailRequest.RequestId,
                        PermissionsClaimValue = qrCodeEmailRequest.PermissionsClaimValue,
                        OrgId = identitySource.OrgId,
                        Email = qrCodeEmailRequest.Email,
                        EmailName = qrCodeEmailRequest.EmailName,
                        UserUuid = tokenAssignment.IdentitySourceUserUuid,
                        TokenId = tokenAssignment.TokenId
                    };

                    await EmailAdTokenSafeIdQrCode(request);

                }
                else
                {
                    // On the alternative Azure route, the email address and display name are
                    // passed as separate arguments next to the assignment.
                    await EmailAdSoftwareOathTokenSafeIdQrCode((AzureAdIdentitySource)identitySource,
                        qrCodeEmailRequest.PermissionsClaimValue, tokenAssignment, qrCodeEmailRequest.Email,
                        qrCodeEmailRequest.EmailName);
                }

                break;
            }

            case OktaIdentitySource:
            {
                var request = new OktaTokenSafeIdQrCodeEmailRequest(qrCodeEmailRequest.ServiceType,
                    qrCodeEmailRequest.NameOfUserMakingRequest,
                    qrCodeEmailRequest.UserIdMakingRequest)
                {
                    IdentitySourceId = identitySource.IdentitySourceId,
                    RequestId = qrCodeEmailRequest.RequestId,
                    PermissionsClaimValue = qrCodeEmailRequest.PermissionsClaimValue,
                    OrgId = identitySource.OrgId,
                    TokenId = tokenAssignment.TokenId,
                    OktaUserId = tokenAssignment.IdentitySourceUserUuid,
                    Email = qrCodeEmailRequest.Email,
                    EmailName = qrCodeEmailRequest.EmailName
                };

                await EmailOktaSafeIdQrCode(request);
                break;
            }

            case SalesForceIdentitySource:
            {
                var request = new SalesForceTokenSafeIdQrCodeEmailRequest(qrCodeEmailRequest.ServiceType,
                    qrCodeEmailRequest.NameOfUserMakingRequest,
                    qrCodeEmailRequest.UserIdMakingRequest)
                {
                    IdentitySourceId = identitySource.IdentitySourceId,
                    RequestId = qrCodeEmailRequest.RequestId,
                    PermissionsClaimValue = qrCodeEmailRequest.PermissionsClaimValue,
                    OrgId = identitySource.OrgId,
                    TokenId = tokenAssignment.TokenId,
                    SalesForceUserId = tokenAssignment.IdentitySourceUserUuid,
                    Email = qrCodeEmailRequest.Email,
                    EmailName = qrCodeEmailRequest.EmailName
                };

                await EmailSalesForceSafeIdQrCode(request);
                break;
            }

            default:
                throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Removes the assigned token from the SafeID app through the same three-way provider dispatch.
    /// Azure assignments again split on AlternativeAssignmentProcess.
    /// </summary>
    public async Task SafeIdAppTokenRemoval(TokenAssignmentSafeIdAppTokenRemovalRequest safeIdAppTokenRemovalRequest)
    {
        var tokenAssignment =
            await _asyncTokenAssignmentRepository.GetByIdAsync(safeIdAppTokenRemovalRequest.TokenAssingmentId);

        var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(tokenAssignment.IdentitySourceId);

        switch (identitySource)
        {
            case AzureAdIdentitySource:
            {
                if (!tokenAssignment.AlternativeAssignmentProcess)
                {
                    var request = new AzureAdTokenSafeIdAppTokenRemovalRequest(safeIdAppTokenRemovalRequest.ServiceType,
                        safeIdAppTokenRemovalRequest.NameOfUserMakingRequest,
                        safeIdAppTokenRemovalRequest.UserIdMakingRequest,
                        safeIdAppTokenRemovalRequest.AzureKeyVaultId)
                    {
                        IdentitySourceId = identitySource.IdentitySourceId,
                        RequestId = safeIdAppTokenRemovalRequest.RequestId,
                        PermissionsClaimValue = safeIdAppTokenRemovalRequest.PermissionsClaimValue,
                        OrgId = identitySource.OrgId,
                        TokenId = tokenAssignment.TokenId,
                        UserUuid = tokenAssignment.IdentitySourceUserUuid
                    };

                    await RemoveAdTokenFromSafeIdApp(request);

                }
                else
                {
                    await RemoveAdSoftwareOathTokenFromSafeIdApp((AzureAdIdentitySource)identitySource,
                        safeIdAppTokenRemovalRequest.PermissionsClaimValue, tokenAssignment);
                }

                break;
            }

            case OktaIdentitySource:
            {
                var request = new OktaTokenSafeIdAppTokenRemovalRequest(safeIdAppTokenRemovalRequest.ServiceType,
                    safeIdAppTokenRemovalRequest.NameOfUserMakingRequest,
                    safeIdAppTokenRemovalRequest.UserIdMakingRequest)
                {
                    IdentitySourceId = identitySource.IdentitySourceId,
                    RequestId = safeIdAppTokenRemovalRequest.RequestId,
                    PermissionsClaimValue = safeIdAppTokenRemovalRequest.PermissionsClaimValue,
                    OrgId = identitySource.OrgId,
                    TokenId = tokenAssignment.TokenId,
                    OktaUserId = tokenAssignment.IdentitySourceUserUuid
                };

                await RemoveOktaTokenFromSafeIdApp(request);
                break;
            }

            case SalesForceIdentitySource:
            {
                var request = new SalesForceTokenSafeIdAppTokenRemovalRequest(safeIdAppTokenRemovalRequest.ServiceType,
                    safeIdAppTokenRemovalRequest.NameOfUserMakingRequest,
                    safeIdAppTokenRemovalRequest.UserIdMakingRequest)
                {
                    IdentitySourceId = identitySource.IdentitySourceId,
                    RequestId = safeIdAppTokenRemovalRequest.RequestId,
                    PermissionsClaimValue = safeIdAppTokenRemovalRequest.PermissionsClaimValue,
                    OrgId = identitySource.OrgId,
                    TokenId = tokenAssignment.TokenId,
                    SalesForceUserId = tokenAssignment.IdentitySourceUserUuid
                };

                await RemoveSalesForceTokenFromSafeIdApp(request);
                break;
            }

            default:
                throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Installs the assigned token in the SafeID app. Every provider request here also carries
    /// Email and EmailName from the caller's request.
    /// </summary>
    public async Task SafeIdAppInstall(TokenAssignmentSafeIdAppTokenInstallRequest safeIdAppTokenInstallRequest)
    {
        var tokenAssignment =
            await _asyncTokenAssignmentRepository.GetByIdAsync(safeIdAppTokenInstallRequest.TokenAssingmentId);

        var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(tokenAssignment.IdentitySourceId);

        switch (identitySource)
        {
            case AzureAdIdentitySource:
            {
                if (!tokenAssignment.AlternativeAssignmentProcess)
                {
                    var request = new AzureAdTokenSafeIdAppTokenInstallRequest(safeIdAppTokenInstallRequest.ServiceType,
                        safeIdAppTokenInstallRequest.NameOfUserMakingRequest,
                        safeIdAppTokenInstallRequest.UserIdMakingRequest,
                        safeIdAppTokenInstallRequest.AzureKeyVaultId)
                    {
                        IdentitySourceId = identitySource.IdentitySourceId,
                        RequestId = safeIdAppTokenInstallRequest.RequestId,
                        PermissionsClaimValue = safeIdAppTokenInstallRequest.PermissionsClaimValue,
                        OrgId = identitySource.OrgId,
                        Email = safeIdAppTokenInstallRequest.Email,
                        EmailName = safeIdAppTokenInstallRequest.EmailName,
                        UserUuid = tokenAssignment.IdentitySourceUserUuid,
                        TokenId = tokenAssignment.TokenId
                    };

                    await InstallAdTokenOnSafeIdApp(request);

                }
                else
                {
                    await InstallAdSoftwareOathTokenOnSafeIdApp((AzureAdIdentitySource)identitySource,
                        safeIdAppTokenInstallRequest.PermissionsClaimValue, tokenAssignment,
                        safeIdAppTokenInstallRequest.Email, safeIdAppTokenInstallRequest.EmailName);
                }

                break;
            }

            case OktaIdentitySource:
            {
                var request = new OktaTokenSafeIdAppTokenInstallRequest(safeIdAppTokenInstallRequest.ServiceType,
                    safeIdAppTokenInstallRequest.NameOfUserMakingRequest,
                    safeIdAppTokenInstallRequest.UserIdMakingRequest)
                {
                    IdentitySourceId = identitySource.IdentitySourceId,
                    RequestId = safeIdAppTokenInstallRequest.RequestId,
                    PermissionsClaimValue = safeIdAppTokenInstallRequest.PermissionsClaimValue,
                    OrgId = identitySource.OrgId,
                    TokenId = tokenAssignment.TokenId,
                    OktaUserId = tokenAssignment.IdentitySourceUserUuid,
                    Email = safeIdAppTokenInstallRequest.Email,
                    EmailName = safeIdAppTokenInstallRequest.EmailName
                };

                await InstallOktaTokenOnSafeIdApp(request);
                break;
            }

            case SalesForceIdentitySource:
            {
                var request = new SalesForceTokenSafeIdAppTokenInstallRequest(safeIdAppTokenInstallRequest.ServiceType,
                    safeIdAppTokenInstallRequest.NameOfUserMakingRequest,
                    safeIdAppTokenInstallRequest.UserIdMakingRequest)
                {
                    IdentitySourceId = identitySource.IdentitySourceId,
                    RequestId = safeIdAppTokenInstallRequest.RequestId,
                    PermissionsClaimValue = safeIdAppTokenInstallRequest.PermissionsClaimValue,
                    OrgId = identitySource.OrgId,
                    TokenId = tokenAssignment.TokenId,
                    SalesForceUserId = tokenAssignment.IdentitySourceUserUuid,
                    Email = safeIdAppTokenInstallRequest.Email,
                    EmailName = safeIdAppTokenInstallRequest.EmailName,
                };

                await InstallSalesForceTokenOnSafeIdApp(request);
                break;
            }

            default:
                throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Validates in a fixed order, and each failed check throws before the next one runs: directory
    /// exists, licences, Azure type, user permission, product match, token exists, token
    /// permission, token condition, single-assignment rule. A software OATH method is created only
    /// after every check has passed.
    /// </summary>
    public async Task<AzureDiamondSeedBurnRequest> GetAzureDiamondSeedBurnRequest(AzureAdGetAzureDiamondSeedBurnRequest request)
    {
        //must be Azure identity source
        var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(request.IdentitySourceId);
        // This explicit null check comes before any use of OrgId. Unlike the dispatch methods
        // above, it reports a missing directory with ArgumentException rather than
        // NotSupportedException.
        if (identitySource == null)
        {
            throw new ArgumentException("User Directory not found");
        }

        // The licence type depends on the caller's service: AdminConsole counts
        // AzureAdDiamondToken licences, and every other service type counts AzureAdPocketToken
        // licences. This check runs before the Azure type check, so a non-Azure directory without
        // licences fails with LicenseException first.
        if (!await _licenseService.DoesOrganisationHaveEnoughLicenses(identitySource.OrgId,
            request.ServiceType == ServiceType.AdminConsole ? LicenseType.AzureAdDiamondToken : LicenseType.AzureAdPocketToken))
        {
            throw new LicenseException();
        }
        
        if (identitySource is not AzureAdIdentitySource)
        {
            throw new ArgumentException("User Directory type is not Azure");
        }

        var azureIdentitySource = (AzureAdIdentitySource)identitySource;
        // The user is looked up in Azure by UPN. The resulting object is the resource checked
        // against the caller's permission claim, and its OrgId scopes the token search below.
        var azureUser = await _azureADService.GetUserFromAzureAD(azureIdentitySource, request.Upn);

        if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, azureUser,
                "ASN"))
        {
            throw new AuthorizationException("You are not authorized to assgin tokens to this user");
        }

        // All token products are loaded and filtered in memory. Products with a blank
        // SerialNumberRegEx are skipped, and the first product whose pattern matches wins, so list
        // order decides when several match. Regex.IsMatch accepts a match anywhere in the serial
        // unless the pattern itself is anchored.
        var tokenProduct = (await _asyncTokenProductRepository.ListAllAsync()).FirstOrDefault(x =>
                !string.IsNullOrWhiteSpace(x.SerialNumberRegEx) &&
                Regex.IsMatch(request.SerialNumber, x.SerialNumberRegEx)) ??
            throw new ArgumentException("Token product not found!");

        // The token is looked up by the Azure user's organisation, the serial number and the
        // product just found. Two tokens with the same serial but different products are therefore
        // kept apart.
        var tokenSpec = new TokenWithTokenConditionSpecification(azureUser.OrgId,
            request.SerialNumber, tokenProduct.TokenProductId);

        var token = await _asyncTokenRepository.FirstOrDefaultAsync(tokenSpec) ??
                    throw new ArgumentException("Token not found!");

        // A second permission check runs against the token itself, so the caller needs rights on
        // both the user and the token's store.
        if (!await PermissionsHelper.CanUserOperateResource(
                request.PermissionsClaimValue, token, "ASN"))
        {
            throw new AuthorizationException("You are not authorized to allocate Tokens from this Token Store");
        }

        // The property pattern matches only when a condition exists and has CanBeAssigned set to
        // false. A token with no condition at all passes this check.
        if (token.TokenCondition is { CanBeAssigned: false })
        {
            throw new ArgumentException("This token cannot be assigned as its current condition is set to " +
                                        token.TokenCondition.Name);
        }

        // When the directory allows only one user per token, any existing assignment of this token
        // in this directory blocks the request. A count of 1 or more throws.
        if (identitySource.OneUserPerIdentitySourceToken)
        {
            if (await _asyncTokenAssignmentRepository.CountAsync(
                    new TokenAssignmentByIdentitySourceIdAndTokenIdSpecification(
                        identitySource.IdentitySourceId, token.TokenId)) > 0)
            {
                throw new AuthorizationException("Token already assigned!");
            }
        }

        AzureSoftwareOathAuthenticationMethod? azureSoftwareOathAuthenticationMethod = null;

        // Without an AAD Premium licence, a software OATH method is created in Azure for the user,
        // and its secret becomes the seed. With Premium, the method stays null and a random seed
        // is generated instead.
        if (!azureIdentitySource.AadPremiumLicenseEnabled)
        {
            azureSoftwareOathAuthenticationMethod =
                await _azureUserAuthenticationMethodsService.CreateSoftwareOathAuthenticationMethod(
                    (AzureAdIdentitySource)identitySource, request.Upn);
        }

        // Algorithm, standby and step are fixed here regardless of the product. The seed is either
        // 20 random bytes (160 bits, the size of a SHA-1 digest) or the Base32-decoded secret of
        // the new OATH method. SoftwareTokenOathId is null in the random case.
        return new AzureDiamondSeedBurnRequest()
        {
            DiamondAlgorithm = DiamondAlgorithm.Sha1,
            DiamondStandby = DiamondStandby.FifteenSeconds,
            DiamondStep = DiamondStep.ThirtySeconds,
            ReaderName = request.ReaderName,
            Seed = azureSoftwareOathAuthenticationMethod == null ? RandomNumberGenerator.GetBytes(20) : Base32.FromBase32(azureSoftwareOathAuthenticationMethod.SecretKey),
            SoftwareTokenOathId = azureSoftwareOathAuthenticationMethod?.Id
        };
    }

    /// <summary>
    /// Repeats the directory, licence, type and user-permission checks of
    /// GetAzureDiamondSeedBurnRequest. Instead of creating a secret, it reads one from a QR code
    /// image that the caller supplies as Base64.
    /// </summary>
    public async Task<AzureDiamondQrSeedBurnRequest> GetAzureDiamondSeedBurnRequestUsingQrCode(
        AzureAdGetAzureDiamondQrSeedBurnRequest request)
    {
        //must be Azure identity source
        var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(request.IdentitySourceId);
        if (identitySource == null)
        {
            throw new ArgumentException("User directory not found");
        }

        if (!await _licenseService.DoesOrganisationHaveEnoughLicenses(identitySource.OrgId,
            request.ServiceType == ServiceType.AdminConsole ? LicenseType.AzureAdDiamondToken : LicenseType.AzureAdPocketToken))
        {
            throw new LicenseException();
        }
        
        if (identitySource is not AzureAdIdentitySource)
        {
            throw new ArgumentException("User Directory type is not Azure");
        }

        var azureIdentitySource = (AzureAdIdentitySource)identitySource;
        var azureUser = await _azureADService.GetUserFromAzureAD(azureIdentitySource, request.Upn);

        if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, azureUser,
                "ASN"))
        {
            throw new AuthorizationException("You are not authorized to assgin tokens to this user");
        }

        // The result is declared outside the using blocks, so it stays usable after the stream and
        // bitmap have been disposed.
        ZXing.Result result;
        BarcodeReader reader = new BarcodeReader();
        string[] s;

        // The QR code arrives as a Base64-encoded image. It is decoded to bytes, loaded as a
        // Bitmap and scanned by ZXing, and both the stream and the bitmap are disposed once
        // scanning finishes.
        using (var stream = new MemoryStream(Convert.FromBase64String(request.QrCode)))
        using (var bitmap = (Bitmap)Image.FromStream(stream))
        {
            result = reader.Decode(bitmap);
        }

        s = HttpUtility.UrlDecode(result.Text).Replace("otpauth://totp/", "").Split("?");

        // The account name is taken as the part after the first colon of the label. It is compared
        // with the requested UPN ignoring case and surrounding spaces, so "Issuer: Name" matches a
        // UPN of "name".
        if (s[0].Split(":")[1].ToLower().Trim() != request.Upn.ToLower().Trim())
        {
            throw new ArgumentException("This QR code is not for the selected user");
        }

        //extract secret
        var secret = s[1].Split("&").Single(x => x.ToLower().StartsWith("secret")).Split("=")[1];

        // The same fixed SHA-1, 15-second standby and 30-second step settings are used as in the
        // non-QR path. The seed is the decoded bytes of the secret taken from the QR code.
        var tokenRequest = new AzureDiamondQrSeedBurnRequest
        {
            DiamondAlgorithm = DiamondAlgorithm.Sha1,
            DiamondStandby = DiamondStandby.FifteenSeconds,
            DiamondStep = DiamondStep.ThirtySeconds,
            ReaderName = request.ReaderName,
            Seed = Base32.FromBase32(secret),
        };

        //need to get existing authentication method
        var azureSoftwareOathAuthenticationMethods = await _azureUserAuthenticationMethodsService.GetAzureSoftwareOathAuthenticationMethods(azureIdentitySource, request.Upn);

        tokenRequest.ExistingSoftwareTokenOathIds = azureSoftwareOathAuthenticationMethods.Select(x => x.Id).ToList();

        // The original Base32 text of the secret is returned next to the decoded Seed bytes.
        tokenRequest.Base32Secret = secret;

        return tokenRequest;
    }
}
