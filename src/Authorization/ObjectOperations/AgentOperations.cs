/*
 * Defines the permission operation codes for agents and lists each with its Description text
 * through reflection. Codes such as RD and DE recur in other operation classes and are told apart
 * by the object type that ends a permission string.
 */
using System.ComponentModel;
using System.Reflection;

namespace ApplicationCore.Authorization.ObjectOperations
{
    // For details on the permission string structure see:
    // z configurations\AuthorizationServer\User Permission Strings.txt
    public static class AgentOperations
    {
        [Description("Read")]
        public const string Read = "RD";

        [Description("Update")]
        public const string Update = "UP";

        [Description("Create")]
        public const string Create = "CR";

        [Description("Delete")]
        public const string Delete = "DE";

        [Description("Assign Service Provider")]
        public const string AssignServiceProvider = "ASP";

        [Description("Unassign Service Provider")]
        public const string UnassignServiceProvider = "USP";

        /// <summary>
        /// Each public string field must carry a Description attribute, because the first match is
        /// cast and dereferenced without a null check and a missing one throws.
        /// </summary>
        public static object GetAgentOperationList()
        {
            return typeof(AgentOperations).GetFields()
                                          .Where(x => x.FieldType == typeof(string))
                                          .Select(field => new { Desc = ((DescriptionAttribute)field.GetCustomAttributes(false).Where(x => x.GetType() == typeof(DescriptionAttribute)).FirstOrDefault()).Description, Constant = field.GetValue(null) })
                                          .ToList();
        }
    }
}
