/*
 * Defines the read, update and delete operation codes for authentication workflows and lists them
 * with their Description text through reflection.
 */
using System.ComponentModel;
using System.Reflection;

namespace ApplicationCore.Authorization.ObjectOperations
{
    // For details on the permission string structure see:
    // z configurations\AuthorizationServer\User Permission Strings.txt
    public class AuthenticationWorkflowOperations
    {
        [Description("Read")]
        public const string Read = "RD";

        [Description("Update")]
        public const string Update = "UP";

        [Description("Delete")]
        public const string Delete = "DE";

        /// <summary>
        /// Builds a list of anonymous objects with Desc and Constant; for example, the Update field
        /// gives Desc "Update" and Constant "UP". The result is typed object, so callers see only
        /// its runtime shape.
        /// </summary>
        public static object GetAuthenticationWorkflowOperationList()
        {
            return typeof(AuthenticationWorkflowOperations).GetFields()
                                                           .Where(x => x.FieldType == typeof(string))
                                                           .Select(field => new { Desc = ((DescriptionAttribute)field.GetCustomAttributes(false).Where(x => x.GetType() == typeof(DescriptionAttribute)).FirstOrDefault()).Description, Constant = field.GetValue(null) })
                                                           .ToList();
        }
    }
}
