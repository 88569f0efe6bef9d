/*
 * Defines the create, read, update and delete operation codes for contacts and lists them, each
 * with its Description text, through reflection.
 */
using System.ComponentModel;
using System.Reflection;

namespace ApplicationCore.Authorization.ObjectOperations
{
    public static class ContactOperations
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
        /// Only fields whose type is string are kept, and const fields are read with a null target
        /// because they are static; four entries result.
        /// </summary>
        public static object GetContactOperationList()
        {
            return typeof(ContactOperations).GetFields()
                                            .Where(x => x.FieldType == typeof(string))
                                            .Select(field => new { Desc = ((DescriptionAttribute)field.GetCustomAttributes(false).Where(x => x.GetType() == typeof(DescriptionAttribute)).FirstOrDefault()).Description, Constant = field.GetValue(null) })
                                            .ToList();
        }
    }
}
