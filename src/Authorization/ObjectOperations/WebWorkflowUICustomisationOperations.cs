/*
 * CRUD permission codes for web workflow UI customisation, listed as Text/Id pairs by reflection
 * on this class.
 */
using System.Reflection;
using System.Linq;
using System.ComponentModel;

namespace ApplicationCore.Authorization.ObjectOperations
{
    public class WebWorkflowUICustomisationOperations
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
        /// This shares its name with the TokenStoreOperations method, but it reflects over
        /// WebWorkflowUICustomisationOperations and so returns only the four RD, UP, CR and DE
        /// entries; calls are told apart by the class name.
        /// </summary>
        public static object GetTokenStoreOperationList()
        {
            return typeof(WebWorkflowUICustomisationOperations).GetFields()
                .Where(x => x.FieldType == typeof(string))
                .Select(field => new
                {
                    Text = ((DescriptionAttribute)field.GetCustomAttributes(false).Where(x => x.GetType() == typeof(DescriptionAttribute)).FirstOrDefault()).Description,
                    Id = field.GetValue(null)
                }).ToList();
        }
    }
}
