/*
 * Defines the permission operation codes for licenses and lists each with its Description text
 * through reflection.
 */
using System.ComponentModel;
using System.Reflection;

namespace ApplicationCore.Authorization.ObjectOperations
{
    // For details on the permission string structure see:
    // z configurations\AuthorizationServer\User Permission Strings.txt
    public static class LicenseOperations
    {
        [Description("Read")]
        public const string Read = "RD";

        /// <summary>
        /// PermissionsHelper.CanUserCreateTopLevelResourceOrInstallLicense accepts INS, like CR or
        /// *, from a system-scoped claim in the requested organisation whose object type matches or
        /// is *.
        /// </summary>
        [Description("Install")]
        public const string Install = "INS";

        [Description("Assign User")]
        public const string AssignUser = "AUSR";

        [Description("Delete")]
        public const string Delete = "DE";

        /// <summary>
        /// Yields four Desc/Constant entries, for example "Install"/"INS".
        /// </summary>
        public static object GetLicenseOperationList()
        {
            return typeof(LicenseOperations).GetFields()
                                            .Where(x => x.FieldType == typeof(string))
                                            .Select(field => new { Desc = ((DescriptionAttribute)field.GetCustomAttributes(false).Where(x => x.GetType() == typeof(DescriptionAttribute)).FirstOrDefault()).Description, Constant = field.GetValue(null) })
                                            .ToList();
        }
    }
}
