/*
 * Setting permission codes with display labels, listed for callers by reflection over the class's
 * own string fields.
 */
using System.Reflection;
using System.Linq;
using System.ComponentModel;

namespace ApplicationCore.Authorization.ObjectOperations
{
    public static class SettingOperations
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
        /// The filter keeps only string-typed fields, so a non-string constant added here is left
        /// out; GetValue(null) works because consts are static and returns, for example, "DE" for
        /// Delete.
        /// </summary>
        public static object GetSettingOperationList()
        {
            return typeof(SettingOperations).GetFields()
                .Where(x => x.FieldType == typeof(string))
                .Select(field => new
                {
                    Text = ((DescriptionAttribute)field.GetCustomAttributes(false).Where(x => x.GetType() == typeof(DescriptionAttribute)).FirstOrDefault()).Description,
                    Id = field.GetValue(null)
                }).ToList();
        }

    }
}
