/*
 * Defines the permission operation codes for domains, including assigning and unassigning
 * applications, and lists each beside its Description text through reflection.
 */
using System.ComponentModel;
using System.Reflection;

namespace ApplicationCore.Authorization.ObjectOperations
{
    public static class DomainOperations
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
        /// UAPP and AAPP are longer than the two-letter CRUD codes, but permission matching
        /// compares whole slash-delimited segments, so the length does not matter.
        /// </summary>
        [Description("Unassign Application")]
        public const string UnassignApplication = "UAPP";

        [Description("Assign Application")]
        public const string AssignApplication = "AAPP";

        /// <summary>
        /// Yields six Desc/Constant entries, for example Desc "Assign Application" and Constant
        /// "AAPP".
        /// </summary>
        public static object GetDomainOperationList()
        {
            return typeof(DomainOperations).GetFields()
                                           .Where(x => x.FieldType == typeof(string))
                                           .Select(field => new { Desc = ((DescriptionAttribute)field.GetCustomAttributes(false).Where(x => x.GetType() == typeof(DescriptionAttribute)).FirstOrDefault()).Description, Constant = field.GetValue(null) })
                                           .ToList();
        }
    }
}
