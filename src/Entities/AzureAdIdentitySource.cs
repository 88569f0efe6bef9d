/*
 * Holds the settings for connecting to one Entra ID tenant as an identity source, and maps its
 * cloud type to the service hosts and resource identifier for that cloud. The public constructor
 * copies the connection values. Only when the premium licence is on and the new API is off does it
 * require a credential storage method, and then it keeps just the credentials that method needs.
 * Each endpoint getter has a static form keyed by cloud type and an instance form that passes this
 * object's EntraCloudType, so changing that one property switches every address together.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

public class AzureAdIdentitySource : IdentitySource
{
    /// <summary>
    /// Defaults to Global, so an object built through the private constructor resolves every getter
    /// below to the commercial hosts.
    /// </summary>
    public EntraCloudType EntraCloudType { get; set; } = EntraCloudType.Global;

    /// <summary>
    /// Passes only the shared identity source values to the base, leaving all tenant, credential
    /// and API fields at their defaults. Being private, it can be called only from inside this
    /// class.
    /// </summary>
    private AzureAdIdentitySource(string identitySourceName, int orgId,
        bool oneUserPerIdentitySourceToken, bool storeTokenAssignmentUpn,
        bool storeTokenAssignmentUserDisplayName,
        bool storeOperatorUpn, bool storeOperatorDisplayName) : base(identitySourceName, orgId,
        oneUserPerIdentitySourceToken, storeTokenAssignmentUpn, storeTokenAssignmentUserDisplayName,
        storeOperatorUpn, storeOperatorDisplayName)
    {
    }

    /// <summary>
    /// Copies the tenant and application values unconditionally. The storage method, thumbprint,
    /// userName and password are stored only through the branch below, so on any other path they
    /// stay null.
    /// </summary>
    public AzureAdIdentitySource(string identitySourceName, int orgId, string applicationId, string applicationSecret,
        string tenantId, string grantType, string userName, string password, string resource, string clientId,
        string groupObjectId, AzureMultitenantType azureMultitenantType,
        bool oneUserPerIdentitySourceToken, bool storeTokenAssignmentUpn, bool storeTokenAssignmentUserDisplayName,
        bool aadPremiumLicenseEnabled, AccessUserCredentialStorageMethod? accessUserCredentialStorageMethod,
        string accessUserCredentialCertificateThumbprint,
        bool storeOperatorUpn, bool storeOperatorDisplayName, EntraCloudType entraCloudType,
        bool useNewApi) : base(identitySourceName, orgId,
        oneUserPerIdentitySourceToken, storeTokenAssignmentUpn, storeTokenAssignmentUserDisplayName,
        storeOperatorUpn, storeOperatorDisplayName)
    {
        ApplicationId = applicationId;
        ApplicationSecret = applicationSecret;
        TenantId = tenantId;
        GrantType = grantType;
        Resource = resource;
        ClientId = clientId;
        GroupObjectId = groupObjectId;
        AadPremiumLicenseEnabled = aadPremiumLicenseEnabled;
        AzureMultitenantType = azureMultitenantType;

        // The credential storage rules apply only when the premium licence is on and useNewApi is
        // false. With useNewApi true, or with the licence off, no storage method is required and
        // no access user credentials are kept.
        if (aadPremiumLicenseEnabled && !useNewApi)
        {
            if (accessUserCredentialStorageMethod == null)
            {
                throw new ArgumentException(
                    "Access user credential storage method must be provided if AAD premium license is enabled ");
            }

            AccessUserCredentialStorageMethod = accessUserCredentialStorageMethod;
            // WindowsCertificateStore keeps the thumbprint and leaves UserName and Password null.
            // SafeIdTokenService keeps UserName and Password and drops the thumbprint. Any other
            // value stores only the method itself.
            switch (accessUserCredentialStorageMethod)
            {
                case Enums.AccessUserCredentialStorageMethod.WindowsCertificateStore:
                    AccessUserCredentialCertificateThumbprint = accessUserCredentialCertificateThumbprint;
                    break;
                case Enums.AccessUserCredentialStorageMethod.SafeIdTokenService:
                    UserName = userName;
                    Password = password;
                    break;
                default:
                    break;
            }
        }

        EntraCloudType = entraCloudType;
        UseNewApi = useNewApi;
    }

    public string ApplicationId { get; set; }

    public string ApplicationSecret { get; set; }

    public string TenantId { get; set; }

    public string GrantType { get; set; }

    public string UserName { get; set; }

    public string Password { get; set; }

    public string Resource { get; set; }

    public string ClientId { get; set; }

    public string GroupObjectId { get; set; }

    /// <summary>
    /// When set, only the members of group GroupObjectId belong to this directory, so several
    /// directories can share one tenant.
    /// </summary>
    public bool EnableGroupFiltering { get; set; }

    public bool UsingMultitenantRegistration { get; set; }

    public DateTime? LastOathSync { get; set; }

    public DateTime? LastFidoSync { get; set; }

    public AzureMultitenantType AzureMultitenantType { get; set; }

    public bool AadPremiumLicenseEnabled { get; set; }

    public AccessUserCredentialStorageMethod? AccessUserCredentialStorageMethod { get; set; }

    public string AccessUserCredentialCertificateThumbprint { get; set; }

    public bool UseNewApi { get; set; }

    /// <summary>
    /// Only Global and UsGovernment have their own host; any other EntraCloudType value gets the
    /// commercial host. The other static getters below follow the same three-way rule.
    /// </summary>
    public static string GetGraphBaseAddress(EntraCloudType entraCloudType)
    {
        switch (entraCloudType)
        {
            case EntraCloudType.Global:
                return "https://graph.microsoft.com";
            case EntraCloudType.UsGovernment:
                return "https://graph.microsoft.us";
            default:
                // Use commercial default
                return "https://graph.microsoft.com";
        }
    }

    /// <summary>
    /// Uses this instance's EntraCloudType; for example, UsGovernment yields the .us Graph host.
    /// </summary>
    public string GetGraphBaseAddress()
    {
        return GetGraphBaseAddress(EntraCloudType);
    }
    
    public static string GetEntraIdEndpoint(EntraCloudType entraCloudType)
    {
        switch (entraCloudType)
        {
            case EntraCloudType.Global:
                return "https://login.microsoftonline.com";
            case EntraCloudType.UsGovernment:
                return "https://login.microsoftonline.us";
            default:
                // Use commercial default
                return "https://login.microsoftonline.com";
        }
    }
    
    public string GetEntraIdEndpoint()
    {
        return GetEntraIdEndpoint(EntraCloudType);
    }

    /// <summary>
    /// Returns a fixed identifier string rather than a URL. It is chosen by the same Global,
    /// UsGovernment or fallback rule as the host getters.
    /// </summary>
    public static string GetAzureIdentityAccessManagementResourceByEntraCloudType(EntraCloudType entraCloudType)
    {
        switch (entraCloudType)
        {
            case EntraCloudType.Global:
                return "74658136-14ec-4630-ad9b-26e160ff0fc6";
            case EntraCloudType.UsGovernment:
                return "ee62de39-b9b0-4886-aa58-08b89c4e3db3";
            default:
                // Global
                return "74658136-14ec-4630-ad9b-26e160ff0fc6";
        }
    }
    
    /// <summary>
    /// Same lookup as the static form, keyed by this object's EntraCloudType.
    /// </summary>
    public string GetAzureIdentityAccessManagementResource()
    {
        return GetAzureIdentityAccessManagementResourceByEntraCloudType(EntraCloudType);
    }
    
    public static string GetAzureIdentityAccessManagementEndpoint(EntraCloudType entraCloudType)
    {
        switch (entraCloudType)
        {
            case EntraCloudType.Global:
                return "https://main.iam.ad.ext.azure.com";
            case EntraCloudType.UsGovernment:
                return "https://main.iam.ad.ext.azure.us";
            default:
                // Use commercial default
                return "https://main.iam.ad.ext.azure.com";
        }
    }
    
    public string GetAzureIdentityAccessManagementEndpoint()
    {
        return GetAzureIdentityAccessManagementEndpoint(EntraCloudType);
    }
    
    public static string GetAzureStrongAuthenticationServiceBaseUrl(EntraCloudType entraCloudType)
    {
        switch (entraCloudType)
        {
            case EntraCloudType.Global:
                return "https://adnotifications.windowsazure.com";
            case EntraCloudType.UsGovernment:
                return "https://adnotifications.windowsazure.us";
            default:
                // Use commercial default
                return "https://adnotifications.windowsazure.com";
        }
    }
    
    public string GetAzureStrongAuthenticationServiceBaseUrl()
    {
        return GetAzureStrongAuthenticationServiceBaseUrl(EntraCloudType);
    }
    
}
