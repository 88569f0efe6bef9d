/*
 * Defines the permission operation codes for identity sources, covering CRUD, listing, user
 * subscription control, user sync and API migration, and lists each with its Description text
 * through reflection.
 */
using System.ComponentModel;
using System.Reflection;

namespace ApplicationCore.Authorization.ObjectOperations
{
    // For details on the permission string structure see:
    // z configurations\AuthorizationServer\User Permission Strings.txt
    public static class IdentitySourceOperations
    {
        [Description("Read")]
        public const string Read = "RD";

        [Description("Update")]
        public const string Update = "UP";

        [Description("Create")]
        public const string Create = "CR";

        /// <summary>
        /// List uses LS, the same code as the List constants of GroupOperations and
        /// AdministrativeUnitOperations; the object type segment keeps them apart.
        /// </summary>
        [Description("List")]
        public const string List = "LS";

        [Description("Delete")]
        public const string Delete = "DE";

        [Description("Enable User Subscription")]
        public const string EnableUserSubscription = "EUS";

        [Description("Disable User Subscription")]
        public const string DisableUserSubscription = "DUS";

        [Description("Sync Users")]
        public const string SyncUsers = "SUS";

        [Description("Migrate to new API")]
        public const string MigrateToNewApi = "MNA";

        /// <summary>
        /// Returns nine entries. Because attributes are matched by exact type, a subclass of
        /// DescriptionAttribute would not be found.
        /// </summary>
        public static object GetIdentitySourceOperationList()
        {
            return typeof(IdentitySourceOperations).GetFields()
                                                   .Where(x => x.FieldType == typeof(string))
                                                   .Select(field => new { Desc = ((DescriptionAttribute)field.GetCustomAttributes(false).Where(x => x.GetType() == typeof(DescriptionAttribute)).FirstOrDefault()).Description, Constant = field.GetValue(null) })
                                                   .ToList();
        }
    }
}
