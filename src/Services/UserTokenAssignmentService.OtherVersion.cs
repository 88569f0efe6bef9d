// Another version's primary constructor and fields, moved verbatim from
// UserTokenAssignmentService.OktaBulkAssignment.cs; out of the build.
public partial class UserTokenAssignmentService(
    IAsyncRepository<ActivityLog> asyncActivityLogRepository,
    IAsyncRepository<IdentitySource> asyncIdentitySourceRepository,
    IAsyncRepository<Organisation> asyncOrganisationRepository,
    IAsyncRepository<OathOtpConfiguration> asyncOathOtpConfigurationRepository,
    IAsyncRepository<OathOtpToken> asyncOathOtpTokenRepository,
    IAsyncRepository<OathOtpTokenAssignment> asyncOathOtpTokenAssignmentRepository,
    IAsyncRepository<OathOtpTokenProduct> asyncOathOtpTokenProductRepository,
    IAsyncRepository<OtpTokenPolicy> asyncOtpTokenPolicyRepository,
    IAsyncRepository<Token> asyncTokenRepository,
    IAsyncRepository<TokenAssignment> asyncTokenAssignmentRepository,
    IAsyncRepository<TokenCondition> asyncTokenConditionRepository,
    IAsyncRepository<TokenProduct> asyncTokenProductRepository,
    IEmailSender emailSender,
    IActivityLogService activityLogService,
    ILicenseService licenseService,
    IOktaService oktaService,
    ISafeIdService safeIdService,
    OathTokenRepository oathTokenRepository,
    EmailConfiguration emailConfiguration,
    ILogger<UserTokenAssignmentService> logger) : IUserTokenAssignmentService
{
    /// <summary>
    /// Each field takes the primary-constructor parameter of the same type when an instance is
    /// built; nothing checks for null, so a null dependency shows up only when a member first uses
    /// it.
    /// </summary>
    IAsyncRepository<ActivityLog> _asyncActivityRepository = asyncActivityLogRepository;
    IAsyncRepository<IdentitySource> _asyncIdentitySourceRepository = asyncIdentitySourceRepository;
    IAsyncRepository<Organisation> _asyncOrganisationRepository = asyncOrganisationRepository;
    IAsyncRepository<OathOtpConfiguration> _asyncOathOtpConfigurationRepository = asyncOathOtpConfigurationRepository;
    IAsyncRepository<OathOtpToken> _asyncOathOtpTokenRepository = asyncOathOtpTokenRepository;
    IAsyncRepository<OathOtpTokenAssignment> _asyncOathOtpTokenAssignmentRepository = asyncOathOtpTokenAssignmentRepository;
    IAsyncRepository<OathOtpTokenProduct> _asyncOathOtpTokenProductRepository = asyncOathOtpTokenProductRepository;
    IAsyncRepository<OtpTokenPolicy> _asyncOtpTokenPolicyRepository = asyncOtpTokenPolicyRepository;
    IAsyncRepository<Token> _asyncTokenRepository = asyncTokenRepository;
    IAsyncRepository<TokenCondition> _asyncTokenConditionRepository = asyncTokenConditionRepository;
    IAsyncRepository<TokenProduct> _asyncTokenProductRepository = asyncTokenProductRepository;
    /// <summary>
    /// Every field here except _logger is writable, so a member that reassigns one changes it for
    /// all later calls on the same instance, while any member reading the constructor parameter
    /// directly would still see the value first passed in.
    /// </summary>
    IEmailSender _emailSender = emailSender;
    IActivityLogService _activityLogService = activityLogService;
    ILicenseService _licenseService = licenseService;
    /// <summary>
    /// Sits among the services rather than with the other repositories; no initialiser reads
    /// another field, so the order of these declarations has no effect.
    /// </summary>
    IAsyncRepository<TokenAssignment> _asyncTokenAssignmentRepository = asyncTokenAssignmentRepository;
    IOktaService _oktaService = oktaService;
    ISafeIdService _safeIdService = safeIdService;
    /// <summary>
    /// OathTokenRepository is a concrete type, not an IAsyncRepository, so this field is bound to
    /// that class rather than to any implementation of an interface.
    /// </summary>
    OathTokenRepository _oathTokenRepository = oathTokenRepository;
    /// <summary>
    /// The only readonly field: the logger cannot be replaced after construction.
    /// </summary>
    readonly ILogger<UserTokenAssignmentService> _logger = logger;
    EmailConfiguration _emailConfiguration = emailConfiguration;
}
