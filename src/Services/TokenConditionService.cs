/*
 * Changes a token's condition after a licence check, a lookup of the token with its assignments
 * and product, a permission check and a lookup of the target condition, and can strip all of the
 * token's user assignments first. Failures return a result with Success false and a message rather
 * than throwing; trouble while removing assignments only becomes a warning, and the condition is
 * still saved.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.EventArguments;
using ApplicationCore.Exceptions;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Specifications;

namespace ApplicationCore.Services;

public class TokenConditionService : ITokenConditionService
{
    private readonly IAsyncRepository<Token> _asyncTokenRepository;
    private readonly IAsyncRepository<IdentitySource> _asyncIdentitySourceRepository;
    private readonly IUserTokenAssignmentService _userTokenAssignmentService;
    private readonly IAsyncRepository<TokenCondition> _asyncTokenConditionRepository;
    private readonly ILicenseService _licenseService;
    /// <summary>
    /// Initialised with an empty delegate so raising it needs no null check; this class does not
    /// raise it.
    /// </summary>
    public event EventHandler<ProgressEventArgs> OnTaskProgress = delegate { };

    public TokenConditionService(IAsyncRepository<Token> asyncTokenRepository,
        IAsyncRepository<IdentitySource> asyncIdentitySourceRepository,
        IUserTokenAssignmentService userTokenAssignmentService,
        IAsyncRepository<TokenCondition> asyncTokenConditionRepository,
        ILicenseService licenseService)
    {
        _asyncTokenRepository = asyncTokenRepository;
        _asyncIdentitySourceRepository = asyncIdentitySourceRepository;
        _userTokenAssignmentService = userTokenAssignmentService;
        _asyncTokenConditionRepository = asyncTokenConditionRepository;
        _licenseService = licenseService;
    }

    public async Task<TokenUpdateConditionResult> UpdateTokenCondition(TokenUpdateConditionRequest request)
    {
        try
        {
            // Admin console requests are checked against the admin-console user management licence
            // and every other service type against the user-portal one; a shortfall throws
            // LicenseException, which is caught below to return its message.
            if (!await _licenseService.DoesOrganisationHaveEnoughLicenses(request.OrgId, request.ServiceType == ServiceType.AdminConsole ? LicenseType.AdminConsoleUserMgmt : LicenseType.UserPortalUserMgmt, false, false))
            {
                throw new LicenseException();
            }

            Token? token = await _asyncTokenRepository.FirstOrDefaultAsync(new TokenWithAssignmentsAndTokenProductByTokenIdSpecification(request.TokenId));
            if (token == null)
            {
                return new TokenUpdateConditionResult { Success = false, ErrorMessage = "Token not found" };
            }

            // The permission claim must allow operation CC on this particular token, which is why
            // the token is loaded before the check.
            if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, token, "CC"))
            {
                return new TokenUpdateConditionResult { Success = false, ErrorMessage = "You are not authorized to update condition of this token" };
            }

            string? warning = null;
            TokenCondition? tokenCondition = await _asyncTokenConditionRepository.GetByIdAsync(request.NewTokenConditionId);
            if (tokenCondition == null)
            {
                return new TokenUpdateConditionResult { Success = false, ErrorMessage = "Token Condition not found" };
            }

            // Assignments are removed against every identity source of the token's org, with the
            // requesting user and key vault id passed through; an unsuccessful result or an
            // exception is kept as the warning while the update continues.
            if (request.RemoveTokenAssignments)
            {
                try
                {
                    IEnumerable<IdentitySource> identitySources = await _asyncIdentitySourceRepository.ListAsync(new IdentitySourceFilterSpecification(token.OrgId));
                    RemoveAllTokenAssignmentsFromTokenResult tokenResult = await _userTokenAssignmentService.RemoveAllTokenAssignmentsFromToken(token, identitySources.ToList(), false, request.UserIdMakingRequest, request.AzureKeyVaultId);
                    if (!tokenResult.Success)
                    {
                        warning = tokenResult.ErrorMessage;
                    }
                }
                catch (Exception ex)
                {
                    warning = "An unexpected error occured whilst removing token assignments. " + ex.Message;
                }
            }

            // The condition is set even when assignment removal failed, so a success result can
            // carry a warning.
            token.TokenCondition = tokenCondition;
            await _asyncTokenRepository.UpdateAsync(token);

            return new TokenUpdateConditionResult { Success = true, WarningMessage = warning };
        }
        catch (LicenseException x)
        {
            return new TokenUpdateConditionResult { Success = false, ErrorMessage = x.Message };
        }
        catch (Exception ex)
        {
            // Any other exception, including repository failures, is turned into a failed result
            // with its message appended.
            return new TokenUpdateConditionResult { Success = false, ErrorMessage = "An unexpected error occured whilst trying to update the tokens condition. " + ex.Message };
        }
    }
}
