/*
 * Defines the activity log permission operation code and exposes it, paired with its Description
 * text, as a list built by reflection.
 */
using System.ComponentModel;
using System.Reflection;

namespace ApplicationCore.Authorization.ObjectOperations
{
    // For details on the permission string structure see:
    // z configurations\AuthorizationServer\User Permission Strings.txt
    public class ActivityLogOperations
    {
        [Description("Read")]
        public const string Read = "RD";        

        /// <summary>
        /// Returns one entry per public string constant. Here that is a single entry, with Desc
        /// "Read" and Constant "RD".
        /// </summary>
        public static object GetActivityLogOperationList()
        {
            // GetValue takes null because const fields are static.
            return typeof(ActivityLogOperations).GetFields()
                                                .Where(x => x.FieldType == typeof(string))
                                                .Select(field => new { Desc = ((DescriptionAttribute)field.GetCustomAttributes(false).Where(x => x.GetType() == typeof(DescriptionAttribute)).FirstOrDefault()).Description, Constant = field.GetValue(null) })
                                                .ToList();
        }
    }
}
