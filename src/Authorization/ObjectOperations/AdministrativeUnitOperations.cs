/*
 * Defines the administrative unit permission operation code and lists it, with its Description
 * text, through reflection.
 */
using System.ComponentModel;
using System.Reflection;

namespace ApplicationCore.Authorization.ObjectOperations
{
    // For details on the permission string structure see:
    // z configurations\AuthorizationServer\User Permission Strings.txt
    public static class AdministrativeUnitOperations
    {
        /// <summary>
        /// Operation codes sit in the fourth slash-separated segment of a permission string, so
        /// they must not contain '/' or ','.
        /// </summary>
        [Description("List")]
        public const string List = "LS";

        /// <summary>
        /// Reflects over AdministrativeUnitOperations and yields one entry: Desc "List", Constant
        /// "LS".
        /// </summary>
        public static object GetGroupOperationList()
        {
            return typeof(AdministrativeUnitOperations).GetFields()
                                                       .Where(x => x.FieldType == typeof(string))
                                                       .Select(field => new { Desc = ((DescriptionAttribute)field.GetCustomAttributes(false).Where(x => x.GetType() == typeof(DescriptionAttribute)).FirstOrDefault()).Description, Constant = field.GetValue(null) })
                                                       .ToList();
        }
    }
}
