/*
 * Defines the short codes for policy permissions and turns them into a list of label and code
 * pairs, by reflection over the class's own public string fields.
 */
using System.Reflection;
using System.Linq;
using System.ComponentModel;

namespace ApplicationCore.Authorization.ObjectOperations
{
    public static class PolicyOperations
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
        /// Each public string field must carry a [Description], or reading .Description on the null
        /// FirstOrDefault result throws; an entry looks like {Text = "Read", Id = "RD"}.
        /// </summary>
        public static object GetPolicyOperationList()
        {
            return typeof(PolicyOperations).GetFields()
                .Where(x => x.FieldType == typeof(string))
                .Select(field => new
                {
                    Text = ((DescriptionAttribute)field.GetCustomAttributes(false).Where(x => x.GetType() == typeof(DescriptionAttribute)).FirstOrDefault()).Description,
                    Id = field.GetValue(null)
                }).ToList();
        }

    }
}
