/*
 * Defines the permission operation codes that apply to applications. It lists each code beside its
 * Description text by reflecting over the class's public string fields.
 */
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace ApplicationCore.Authorization.ObjectOperations
{
    public static class ApplicationOperations
    {
        [Description("Read")]
        public const string Read = "RD";

        [Description("Assign Service Provider")]
        public const string AssignServiceProvider = "ASP";

        [Description("Unassign Service Provider")]
        public const string UnassignServiceProvider = "USP";

        [Description("Delete")]
        public const string Delete = "DE";

        /// <summary>
        /// Assign and unassign use distinct codes, so a claim granting one does not grant the other
        /// unless the claim uses the * operation.
        /// </summary>
        [Description("Assign Domain")]
        public const string AssignDomain = "AD";

        [Description("Unassign Domain")]
        public const string UnassignDomain = "UD";

        [Description("Update")]
        public const string Update = "UP";

        /// <summary>
        /// Yields seven entries, one per constant; reflection does not promise field order.
        /// </summary>
        public static object GetApplicationOperationList()
        {
            return typeof(ApplicationOperations).GetFields()
                                                .Where(x => x.FieldType == typeof(string))
                                                .Select(field => new { Desc = ((DescriptionAttribute)field.GetCustomAttributes(false).Where(x => x.GetType() == typeof(DescriptionAttribute)).FirstOrDefault()).Description, Constant = field.GetValue(null) })
                                                .ToList();
        }
    }
}
