/*
 * Shared enumerations for tokens, policies, identity sources, services, licences, errors and
 * activity logging. Most members have explicit integer values, which fixes each number regardless
 * of declaration order. [Display] names from DataAnnotations supply readable labels, and ErrorType
 * also carries ErrorAttribute, pairing each code with a description and a severity. OTP policy
 * options sit in a nested OtpPolicyEnums namespace, and Diamond timing settings in
 * ApplicationCore.Enums.Diamond.
 */
using System.ComponentModel.DataAnnotations;

namespace ApplicationCore.Enums
{
    /// <summary>
    /// Values start at 1, so default(SecretEncodingType) is 0, which names no member; that is how
    /// an unset value shows.
    /// </summary>
    public enum SecretEncodingType
    {
        Hex = 1,
        Base32 = 2,
    }
    /// <summary>
    /// Disabled is 0, so a default or unset value reads as Disabled.
    /// </summary>
    public enum PolicyStatus
    {
        Disabled = 0,
        Enabled = 1,
    }
    /// <summary>
    /// Display names give UI labels such as "OTP Tokens"; values start at 1, leaving 0 unnamed.
    /// </summary>
    public enum TokenProductType
    {
        [Display(Name = "OTP Tokens")]
        OathOtpToken = 1,
        [Display(Name = "RFID Tokens")]
        RfidToken = 2,
        [Display(Name = "FIDO Tokens")]
        FidoToken = 3,
        [Display(Name = "Device Fingerprint Tokens")]
        DeviceFingerprintToken = 4,
        [Display(Name = "Grid Card Tokens")]
        GridCardToken = 5,
    }

    /// <summary>
    /// Zero-based keys for grid card dimensions; an unset tag reads as GridCardTokenWidth.
    /// </summary>
    public enum TokenPropertyDataTag
    {
        GridCardTokenWidth = 0,
        GridCardTokenHeight = 1,
    }

    /// <summary>
    /// SalesForce is spelt with a capital F in code but displays as "Salesforce".
    /// </summary>
    public enum IdentitySourceType
    {
        [Display(Name = "Local")]
        Local = 1,
        [Display(Name = "Entra")]
        Entra = 2,
        [Display(Name = "Okta")]
        Okta = 3,
        [Display(Name = "Salesforce")]
        SalesForce = 4
    }

    /// <summary>
    /// Values run from 1 to 12 without gaps; the members from 8 on carry a Policy suffix and the
    /// earlier ones don't, so use the exact member names.
    /// </summary>
    public enum PolicyType
    {
        [Display(Name = "OTP Token Policy")]
        OtpToken = 1,
        [Display(Name = "Fido Token Policy")]
        FidoToken = 2,
        [Display(Name = "Password Policy")]
        Password = 3,
        [Display(Name = "Azure Temporary Access Pass")]
        AzureTemporaryAccessPass = 4,
        [Display(Name = "Conditional Access Policy")]
        ConditionalAccess = 5,
        [Display(Name = "License Assignment Policy")]
        LicenseAssignment = 6,
        [Display(Name = "Push Authentication Policy")]
        PushAuthentication = 7,
        [Display(Name = "RFID Token Policy")]
        RfidTokenPolicy=8,
        [Display(Name = "PIN Policy")]
        PinPolicy=9,
        [Display(Name = "Token Activation Policy")]
        TokenActivationPolicy=10,
        [Display(Name = "Device Fingerprint Token Policy")]
        DeviceFingerprintTokenPolicy=11,
        [Display(Name = "Grid Card Token Policy")]
        GridCardTokenPolicy=12
    }

    public enum IdentitySourceGroupMembershipChangeType
    {
        Added = 1,
        Removed = 2
    }
    public enum AzureResource
    {
        AzureIdentityAccessManagement=1,
        GraphWindowsNet=2,
        ADIbizaUxAsyncProcessor=3
    }
    public enum WorkflowSubStepType
    {
        AuthenticatorPin=1,
        AuthenticatorPinChange=2,
        Activation =3
    }
    public enum EntraCloudType
    {
        [Display(Name = "Global")]
        Global=1,
        [Display(Name = "US Government")]
        UsGovernment=2
    }
    /// <summary>
    /// Disabled is 0 and therefore the default, so multitenancy is off unless a value is set.
    /// </summary>
    public enum AzureMultitenantType
    {
        Disabled=0,
        Normal=1,
        KeyVault=2
    }
    /// <summary>
    /// ServiceType and ServiceProviderType reuse member names with different numbers (Eam is 6 here
    /// but 1 there, AdminConsole is 1 here but 2 there), so convert between them by name, not by
    /// casting the integer.
    /// </summary>
    public enum ServiceType
    {
        [Display(Name = "Admin Console")]
        AdminConsole = 1,
        [Display(Name = "User Console")]
        UserConsole =2,
        [Display(Name = "SSO Console")]
        SsoConsole = 3,
        [Display(Name = "System Administration Console")]
        SystemAdministrationConsole =4,
        [Display(Name = "NPS Extension")]
        NpsExtension=5,
        [Display(Name = "Entra EAM")]
        Eam=6,
        [Display(Name = "OpenID Connect")]
        Oidc=7,
    }
    public enum ServiceProviderType
    {
        Eam=1,
        AdminConsole=2,
        Oidc=3,
        NpsExtensionClient=4,
    }
    public enum ServiceProviderAttributeMappingType
    {
        [Display(Name = "Identity")]
        Identity = 1,
        [Display(Name = "Fixed Value")]
        FixedValue = 2
    }
    /// <summary>
    /// QrCodeAndSafeIdApp = 3 equals QrCode | SafeIdApp (1 | 2) as a number, but without [Flags] it
    /// is simply a separate named member.
    /// </summary>
    public enum SafeIdTokenInstallType
    {
        None =0,
        QrCode=1,
        SafeIdApp=2,
        QrCodeAndSafeIdApp=3
    }
    /// <summary>
    /// Both values are explicit and negative; default(FidoKeyType) is 0, which names neither.
    /// </summary>
    public enum FidoKeyType
    {
        ECDSA=-7,
        RSA=-257,
    }
    public enum FidoExtensions
    {
        HmacSecret=1,
        CredentialProtection=2,
    }

    /// <summary>
    /// None is 0 and the default; values run up to Required = 3.
    /// </summary>
    public enum FidoCredProtectPolicy
    {
        None=0,
        Optional=1,
        OptionalWithCredentialIDList=2,
        Required=3,
    }
    /// <summary>
    /// Blocked is 0, so an unset assessment reads as Blocked; Blocked and Error have no [Display],
    /// so a label lookup for them must fall back, for example to the member name.
    /// </summary>
    public enum ConditionalAccessPolicyAssessment
    {
        Blocked = 0,
        [Display(Name = "Access Granted - MFA Required")]
        MfaRequired = 1,
        [Display(Name = "Access Granted - MFA NOT Required")]
        MfaNotRequired = 2,
        Error = 3
    }

    /// <summary>
    /// Values start at 22 and skip 23, the first four members alone have [Display] names, and 27 to
    /// 63 follow without gaps.
    /// </summary>
    public enum LicenseType
    {
        [Display(Name = "Token Management License (User Console)")]
        UserConsole = 22,

        [Display(Name = "Token Management License (Admin Console)")]
        CustomerAdministrationConsole = 24,

        [Display(Name = "Activity Log License")]
        ActivityLogRetention = 25,

        [Display(Name = "User MFA License")]
        MfaUserLicense = 26,
        /// <summary>
        /// From here on, members have no [Display] and take consecutive numbers; a few names use
        /// upper case with underscores, such as SALESFORCE_TOKEN, and must be written as declared.
        /// </summary>
        AdminConsole = 27,
        AdminConsoleApiRequest = 28,
        AdminConsoleAuthenticator = 29,
        AdminConsoleBulkTokenActions = 30,
        AdminConsoleFullFeature = 31,
        AdminConsoleOathAssignmentToken = 32,
        AdminConsoleService = 33,
        AdminConsoleTokenAssignment = 34,
        AdminConsoleUserMgmt = 35,
        ArcherAsn_Per_Token = 36,
        ArcherAsn_Per_User = 37,
        AzureAdDiamondToken = 38,
        AzureAdPocketToken = 39,
        BulkTokenActions = 40,
        EndUserServiceOathAssignmentToken = 41,
        EntraToken = 42,
        MyTokenPortalOathAzureAdSync = 43,
        MyTokenPortalU2FAzureAdSync = 44,
        ProtectedIdentity = 45,
        RevokeAndAssignUser = 46,
        RpapService = 47,
        SALESFORCE_TOKEN = 48,
        SSPR_SALESFORCE_TOKEN = 49,
        SafeIdAdminConsole = 50,
        SafeIdServices = 51,
        SafeNet_Identity_Assurance = 52,
        SafeNet_Identity_AssuranceAdmin = 53,
        SalesforceAdminUnassignSingle = 54,
        SalesforceSelfUnassignSingle = 55,
        SelfService = 56,
        Simple = 57,
        SoftwareOathToken = 58,
        TokenAssignment = 59,
        TokenManagementApiRequest = 60,
        TokenServiceAdministrationConsole = 61,
        UnprotectedOU = 62,
        UserPortalUserMgmt = 63
    }
    public enum IdentitySourceGroupType
    {
        User = 1,
        UserConsoleAdmin = 2,
        OperationAdmin=3,
        SecurityAdmin=4,
        FullSecurityAdmin=5
    }
    public enum AgentType
    {
        SafeIdProvisioningService = 1,
        NpsExtension=2
    }
    public enum AgentActionType
    {
        DisplayStepPrompt = 1,
        DisplayStepPromptWithErrorMessage=2,
        GrantAccess = 3,
        DenyAccess = 4
    }
    public enum WorkflowStepResponseType
    {
        Plaintext = 1,
        Mschapv2 = 2
    }
    /// <summary>
    /// EamNextAction and OidcNextAction share member names with different numbers:
    /// DirectUserToWorkflow is 2 here but 1 in OidcNextAction, while DisplayError is 3 in both.
    /// </summary>
    public enum EamNextAction
    {
        AutoSubmitValuesToMicrosoft = 1,
        DirectUserToWorkflow = 2,
        DisplayError = 3
    }
    public enum OidcNextAction
    {
        DirectUserToWorkflow = 1,
        RedirectUserWithFragment = 2,
        DisplayError = 3
    }

    namespace OtpPolicyEnums
    {
        /// <summary>
        /// The nested namespace makes these ApplicationCore.Enums.OtpPolicyEnums types; NotRequired
        /// is 0 and so the default.
        /// </summary>
        public enum OtpTapToReveal
        {
            [Display(Name="Not Required")]
            NotRequired = 0,
            [Display(Name="Required")]
            Required = 1
        }
        /// <summary>
        /// NIL = 0 displays as "None" and ANY = 3 as "Any"; member names here are upper case.
        /// </summary>
        public enum TokenAuth
        {
            [Display(Name = "None")]
            NIL = 0,
            [Display(Name = "PIN")]
            PIN = 1,
            [Display(Name = "Biometric")]
            BIO = 2,
            [Display(Name = "Any")]
            ANY = 3
        }
        public enum TokenBackup
        {
            [Display(Name = "Not Allowed")]
            NotAllowed = 0,
            [Display(Name = "Allowed")]
            Allowed = 1
        }
        /// <summary>
        /// Allowed is declared first but NotAllowed is 0, so the default is NotAllowed; the
        /// numbers, not the declaration order, give each value.
        /// </summary>
        public enum TokenMultiDevice
        {
            [Display(Name = "Allowed")]
            Allowed = 1,
            [Display(Name = "Not Allowed")]
            NotAllowed = 0
        }
    }

    /// <summary>
    /// Labels differ from names: StartTls shows as "TLS" and Auto as "Automatic"; None = 0 is the
    /// default.
    /// </summary>
    public enum SmtpSslOptions
    {
        [Display(Name = "None")]
        None = 0,

        [Display(Name = "Automatic")]
        Auto = 1,

        [Display(Name = "SSL On Connect")]
        SslOnConnect = 2,

        [Display(Name = "TLS")]
        StartTls = 3,

        [Display(Name = "TLS When Available")]
        StartTlsWhenAvailable = 4,
    }
    public enum TokenIdentifierType
    {
        SerialNumber = 0,
        AssetNumber = 1,
        TokenId = 2
    }
    /// <summary>
    /// Timeout is 0, so an unset response reads as Timeout.
    /// </summary>
    public enum PushAuthenticationResponse
    {
        Timeout = 0,
        Accept = 1,
        Reject = 2,
        PushCapableDeviceNotFound = 3
    }

    public enum UserAttributeValueType
    {
        [Display(Name = "String")]
        String = 1,
        [Display(Name = "Number")]
        Number = 2
    }
    /// <summary>
    /// Only Mobile has an explicit value, so Office becomes 1 and AlternativeMobile 2; inserting a
    /// member before them would shift their numbers.
    /// </summary>
    public enum EntraPhoneType
    {
        Mobile = 0,
        Office,
        AlternativeMobile
    }

    /// <summary>
    /// Labels differ from names: WindowsCertificateStore shows as "SafeID Token Service Certificate
    /// Store" and KeyVaultUsernameAndPassword as "Key Vault"; SafeIdTokenService is 0 and the
    /// default.
    /// </summary>
    public enum AccessUserCredentialStorageMethod
    {
        [Display(Name="SafeID Token Service")]
        SafeIdTokenService = 0,
        [Display(Name = "Key Vault")]
        KeyVaultUsernameAndPassword = 1,
        [Display(Name = "SafeID Token Service Certificate Store")]
        WindowsCertificateStore = 2,    
    }

    public enum ContactRole
    {
        [Display(Name = "Admin")]
        Admin = 1,
        [Display(Name = "Technical")]
        Technical = 2,
        [Display(Name = "Billing")]
        Billing = 3
    }
    /// <summary>
    /// A single member at value 1, so 0 is unnamed.
    /// </summary>
    public enum SystemKeyPairType
    {
        DeviceFingerprint = 1
    }

    public enum SystemCertificateType
    {
        EntraEAM = 1
    }

    /// <summary>
    /// Values rise with severity from Info = 0 to Critical = 3, so comparing the integers orders
    /// severities, for example Error (2) &gt;= Warning (1).
    /// </summary>
    public enum ErrorSeverity
    {
        Info = 0,
        Warning = 1,
        Error = 2,
        Critical = 3
    }

    /// <summary>
    /// Each member carries two labels: [Display] for a short name and ErrorAttribute for a longer
    /// description and an ErrorSeverity. Success is 0 with Info severity, so the default value
    /// means success.
    /// </summary>
    public enum ErrorType
    {
        [Display(Name = "Success")]
        [Attributes.Error("Success", ErrorSeverity.Info)]
        Success = 0,

        [Display(Name = "Unknown Error")]
        [Attributes.Error("Unknown Error", ErrorSeverity.Critical)]
        UnknownErrorType = 1,

        [Display(Name = "Invalid Argument")]
        [Attributes.Error("Invalid Argument", ErrorSeverity.Error)]
        BadArgument = 2,

        [Display(Name = "Azure Error")]
        [Attributes.Error("An error was returned by the Azure Token Service", ErrorSeverity.Critical)]
        AzureTokenServiceError = 3,

        [Display(Name = "STS Duplicate Token")]
        [Attributes.Error("More then one token returned by STS", ErrorSeverity.Error)]
        DuplicateToken = 4,

        [Display(Name = "Unauthorised")]
        [Attributes.Error("User is not authorised to perform the requested operation", ErrorSeverity.Error)]
        UnauthorizedOperation = 5,

        [Display(Name = "Insufficient Licenses")]
        [Attributes.Error("Organisation does not have sufficient licenses to perform the requested operation", ErrorSeverity.Error)]
        InsufficientLicensesError = 6,

        [Display(Name = "Access Denied")]
        [Attributes.Error("User denied access due to conditional access policy", ErrorSeverity.Error)]
        AccessDenied = 7,

        [Display(Name = "Authentication Failure")]
        [Attributes.Error("User provided incorrect response for one or more credentials", ErrorSeverity.Error)]
        AuthenticationFailure = 8,

        [Display(Name = "User not found")]
        [Attributes.Error("User not found with the provided username", ErrorSeverity.Error)]
        UserNotfound = 9,
    }
    /// <summary>
    /// Values skip 4 (1, 2, 3, then 5 to 8), so members are identified by their explicit numbers,
    /// not by position.
    /// </summary>
    public enum ActivityType
    {
        [Display(Name = "Assign Token")]
        AssignToken = 1,
        [Display(Name = "Unassign Token")]
        UnassignToken = 2,
        [Display(Name = "Activate Token")]
        ActivateToken = 3,
        [Display(Name = "Bulk Token Assignment")]
        BulkAssignment = 5,
        [Display(Name = "Bulk Token Activation")]
        BulkActivation = 6,
        [Display(Name = "Bulk Token Unassignment")]
        BulkUnassignment = 7,
        [Display(Name = "Sign In")]
        SignIn = 8
    }
}

namespace ApplicationCore.Enums.Diamond
{
    /// <summary>
    /// Each value equals its duration in seconds, so, for example, (int)DiamondStandby.TwoMinutes
    /// is 120.
    /// </summary>
    public enum DiamondStandby
    {
        FifteenSeconds = 15,
        ThirtySeconds = 30,
        OneMinute = 60,
        TwoMinutes = 120,
    }
    /// <summary>
    /// These values are also seconds: ThirtySeconds is 30 and SixtySeconds is 60.
    /// </summary>
    public enum DiamondStep
    {
        ThirtySeconds = 30,
        SixtySeconds = 60,
    }
    /// <summary>
    /// Here Sha1 = 1 and Sha256 = 2, while in OtpHash Sha1 is 0, so casting between the two by
    /// value gives the wrong member: DiamondAlgorithm.Sha1 (1) becomes OtpHash.Sha256.
    /// </summary>
    public enum DiamondAlgorithm 
    {
        Sha1 = 1,
        Sha256 = 2,
    }

}
