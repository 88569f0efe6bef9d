/*
 * User-management permission codes, covering account changes, password reset, token and role
 * assignment, AD authentication methods, SafeID app tokens, MFA licences and PINs;
 * GetUserOperationList pairs each public const string with its [Description] label. Codes are
 * unique within the class, and ASN, USN, ACT and SYNT repeat TokenOperations' codes and labels for
 * the same actions.
 */
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace ApplicationCore.Authorization.ObjectOperations
{
    public static class UserOperations
    {

        /// <summary>
        /// CreateUser shares the code CR with the Create constants elsewhere; descriptions here
        /// carry a "User" suffix, so the list shows "Create User" rather than "Create".
        /// </summary>
        [Description("Create User")]
        public const string CreateUser = "CR";

        [Description("Read User")]
        public const string Read = "RD";

        [Description("Update User")]
        public const string Update = "UP";

        [Description("Delete User")]
        public const string Delete = "DE";

        /// <summary>
        /// Codes range from two to four characters (RD, RPW, LAAM), so consumers can't assume a
        /// fixed width.
        /// </summary>
        [Description("Reset Password")]
        public const string ResetPassword = "RPW";

        [Description("Assign Token")]
        public const string AssignToken = "ASN";

        [Description("Unassign Token")]
        public const string UnassignToken = "USN";

        [Description("Activate Token")]
        public const string ActivateToken = "ACT";

        [Description("Assign Role")]
        public const string AssignRole = "ARO";

        [Description("Unassign Role")]
        public const string UnassignRole = "URO";

        [Description("List Roles")]
        public const string ListRoles = "LRO";

        [Description("Delete AD FIDO Token")]
        public const string DeleteAdFidoToken = "DAF";

        [Description("Delete Microsoft Authenticator")]
        public const string DeleteMicrosoftAuthenticator = "DMA";

        [Description("Create AD Temporary pass")]
        public const string CreateAdTemporaryPass = "CTP";
       
        [Description("Delete AD Temporary pass")]
        public const string DeleteAdTemporaryPass = "DTP";

        [Description("Create QR Code")]
        public const string CreateQRCode = "CQR";

        [Description("List AD Authentication Methods")]
        public const string ListAdAuthenticationMethods = "LAAM";

        /// <summary>
        /// InstallSafeIdAppToken and RemoveSafeIDAppServiceToken differ in the casing of SafeId, so
        /// refer to each exactly as declared.
        /// </summary>
        [Description("Install SafeID App Service Token")]
        public const string InstallSafeIdAppToken = "IAT";

        [Description("Remove SafeID App Service Token")]
        public const string RemoveSafeIDAppServiceToken = "RAT";

        /// <summary>
        /// ASNF begins with ASN but is a separate code, so matching codes by prefix would confuse
        /// AssignFidoToken with AssignToken.
        /// </summary>
        [Description("Assign FIDO Token")]
        public const string AssignFidoToken = "ASNF";

        [Description("Reveal FIDO PIN")]
        public const string RevealFidoPin = "RFP";

        [Description("Delete Software OATH Token")]
        public const string DeleteSoftwareOathToken = "DSO";

        [Description("Set AD Default Sign In Method")]
        public const string SetAdDefaultSignInMethod = "SDSM";

        [Description("Sync Token")]
        public const string SyncToken = "SYNT";

        [Description("Unassign MFA License")]
        public const string UnassignMfaLicense = "UML";

        [Description("Assign MFA License")]
        public const string AssignMfaLicense = "AML";

        [Description("Manage SafeID Devices")]
        public const string ManageSafeIdDevices = "MSD";

        [Description("Create Activation Code")]
        public const string CreateActivationCode = "CAC";

        [Description("Reset Token PIN")]
        public const string ResetTokenPin = "RTP";

        /// <summary>
        /// The list follows whatever order GetFields returns, which reflection doesn't guarantee,
        /// so callers needing a stable order must sort, for example by Text; a missing
        /// [Description] throws here as in the other classes.
        /// </summary>
        public static object GetUserOperationList()
        {
            return typeof(UserOperations).GetFields()
                .Where(x => x.FieldType == typeof(string))
                .Select(field => new
                {
                    Text = ((DescriptionAttribute)field.GetCustomAttributes(false).Where(x => x.GetType() == typeof(DescriptionAttribute)).FirstOrDefault()).Description,
                    Id = field.GetValue(null)
                }).ToList();
        }

    }
}
