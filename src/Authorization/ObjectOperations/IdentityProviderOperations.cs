/*
 * Defines the create, read, update and delete permission operation codes for identity providers
 * and exposes them, each paired with its Description text, as a list built by reflection.
 */
using System.ComponentModel;
using System.Reflection;

namespace ApplicationCore.Authorization.ObjectOperations
{
    // For details on the permission string structure see:
    // z configurations\AuthorizationServer\User Permission Strings.txt
    public static class IdentityProviderOperations
    {
        [Description("Read")]
        public const string Read = "RD";

        [Description("Update")]
        public const string Update = "UP";

        [Description("Create")]
        public const string Create = "CR";

        [Description("Delete")]
        public const string Delete = "DE";

        /// <summary>
        /// Filters the class's public fields to strings, finds each one's DescriptionAttribute by
        /// exact type, and returns four Desc/Constant entries such as "Delete"/"DE".
        /// </summary>
        public static object GetIdentityProviderOperationList()
        {
            return typeof(IdentityProviderOperations).GetFields()
                                                     .Where(x => x.FieldType == typeof(string))
                                                     .Select(field => new { Desc = ((DescriptionAttribute)field.GetCustomAttributes(false).Where(x => x.GetType() == typeof(DescriptionAttribute)).FirstOrDefault()).Description, Constant = field.GetValue(null) })
                                                     .ToList();
        }
    }
}
