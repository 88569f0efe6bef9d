/*
 * Defines the permission operation codes for organisation certificates and lists each with its
 * Description text through reflection.
 */
using System.ComponentModel;
using System.Reflection;

namespace ApplicationCore.Authorization.ObjectOperations
{
    // For details on the permission string structure see:
    // z configurations\AuthorizationServer\User Permission Strings.txt
    public class OrganisationCertificateOperations
    {
        [Description("Read")]
        public const string Read = "RD";        

        [Description("Create")]
        public const string Create = "CR";

        [Description("Delete")]
        public const string Delete = "DE";

        /// <summary>
        /// Upload carries the code UP, which other operation classes use for Update; the object
        /// type in a permission string keeps the two meanings apart.
        /// </summary>
        [Description("Upload")]
        public const string Upload = "UP";  // Cannot call "Update" because that returns the public key:

        /// <summary>
        /// Reflects over OrganisationCertificateOperations, not ActivityLogOperations, and returns
        /// four Desc/Constant entries: Read, Create, Delete and Upload.
        /// </summary>
        public static object GetActivityLogOperationList()
        {
            return typeof(OrganisationCertificateOperations).GetFields()
                                                .Where(x => x.FieldType == typeof(string))
                                                .Select(field => new { Desc = ((DescriptionAttribute)field.GetCustomAttributes(false).Where(x => x.GetType() == typeof(DescriptionAttribute)).FirstOrDefault()).Description, Constant = field.GetValue(null) })
                                                .ToList();
        }
    }
}
