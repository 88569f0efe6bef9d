/*
 * Role permission codes; GetRoleOperationList reflects over the constants here, so adding a public
 * const string with a [Description] adds it to the list without further changes.
 */
using System.Reflection;
using System.Linq;
using System.ComponentModel;

namespace ApplicationCore.Authorization.ObjectOperations
{
    public static class RoleOperations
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
        /// The result is a List of anonymous Text/Id objects typed as object; GetFields promises no
        /// order, so don't rely on Read coming first.
        /// </summary>
        public static object GetRoleOperationList()
        {
            return typeof(RoleOperations).GetFields()
                .Where(x => x.FieldType == typeof(string))
                .Select(field => new
                {
                    Text = ((DescriptionAttribute)field.GetCustomAttributes(false).Where(x => x.GetType() == typeof(DescriptionAttribute)).FirstOrDefault()).Description,
                    Id = field.GetValue(null)
                }).ToList();
        }

    }
}
