/*
 * Defines the permission operation codes for groups, covering CRUD, role assignment, import,
 * listing and token subscription control, and lists each with its Description text through
 * reflection.
 */
using System.ComponentModel;
using System.Reflection;

namespace ApplicationCore.Authorization.ObjectOperations
{

    public static class GroupOperations
    {
        [Description("Create Group")]
        public const string Create = "CR";

        [Description("Read Group")]
        public const string Read = "RD";

        [Description("Update Group")]
        public const string Update = "UP";

        [Description("Delete Group")]
        public const string Delete = "DE";

        [Description("Assign Role")]
        public const string AssignRole = "ARO";

        [Description("Unassign Role")]
        public const string UnassignRole = "URO";

        [Description("List Roles")]
        public const string ListRoles = "LRO";

        /// <summary>
        /// The field is named ImportGroup while its code is IGR and its description is just
        /// "Import"; the list exposes only the description and the code.
        /// </summary>
        [Description("Import")]
        public const string ImportGroup = "IGR";

        [Description("List")]
        public const string List = "LS";

        [Description("Enable Token Subscription")]
        public const string EnableTokenSubscription = "ETS";

        [Description("Disable Token Subscription")]
        public const string DisableTokenSubscription = "DTS";

        [Description("Sync Tokens")]
        public const string SyncTokens = "STK";

        /// <summary>
        /// Returns twelve entries in reflection order. A new constant added here appears in the
        /// list automatically, but it must carry a Description attribute or reading the missing
        /// attribute's Description throws.
        /// </summary>
        public static object GetGroupOperationList()
        {
            return typeof(GroupOperations).GetFields()
                                          .Where(x => x.FieldType == typeof(string))
                                          .Select(field => new { Desc = ((DescriptionAttribute)field.GetCustomAttributes(false).Where(x => x.GetType() == typeof(DescriptionAttribute)).FirstOrDefault()).Description, Constant = field.GetValue(null) })
                                          .ToList();
        }
    }
}
