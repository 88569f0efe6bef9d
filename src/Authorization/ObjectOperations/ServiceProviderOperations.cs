/*
 * Service provider permission codes, including assign and unassign actions, exposed as Text/Id
 * pairs by reflection; the class is not static but holds only constants, so reflection finds the
 * same fields.
 */
using System.Reflection;
using System.Linq;
using System.ComponentModel;

namespace ApplicationCore.Authorization.ObjectOperations
{
    public class ServiceProviderOperations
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
        /// Codes are unique within this class, but RD, UP, CR and DE repeat those in the other
        /// operation classes, so a code means something only together with its class.
        /// </summary>
        [Description("Assign Service Provider")]
        public const string AssignAgent = "AAG";

        [Description("Unassign Service Provider")]
        public const string UnassignAgent = "UAG";

        /// <summary>
        /// Yields six entries, such as {Text = "Unassign Service Provider", Id = "UAG"}; the label
        /// comes from the description, not from the field name UnassignAgent.
        /// </summary>
        public static object GetAgentOperationList()
        {
            return typeof(ServiceProviderOperations).GetFields()
                .Where(x => x.FieldType == typeof(string))
                .Select(field => new
                {
                    Text = ((DescriptionAttribute)field.GetCustomAttributes(false).Where(x => x.GetType() == typeof(DescriptionAttribute)).FirstOrDefault()).Description,
                    Id = field.GetValue(null)
                }).ToList();
        }
    }
}
