/*
 * Token-level permission codes, from assignment and activation to notes and syncing, each labelled
 * by [Description] and gathered by GetTokenOperationList into Text/Id pairs.
 */
using System.Reflection;
using System.Linq;
using System.ComponentModel;

namespace ApplicationCore.Authorization.ObjectOperations
{
    public static class TokenOperations
    {

        /// <summary>
        /// ASN has the same code and label as UserOperations.AssignToken, and USN, ACT and SYNT
        /// also match their codes and labels there, though this field is named AssignToUser.
        /// </summary>
        [Description("Assign Token")]
        public const string AssignToUser = "ASN";

        [Description("Unassign Token")]
        public const string UnassignToken = "USN";

        [Description("Activate Token")]
        public const string ActivateToken = "ACT";

        [Description("Read Token")]
        public const string ReadToken = "RD";

        [Description("Delete")]
        public const string DeleteToken = "DE";

        [Description("Change Condition")]
        public const string ChangeCondition = "CC";

        [Description("Update")]
        public const string Update = "UP";

        [Description("Add Note")]
        public const string AddNote = "AN";

        /// <summary>
        /// DeleteNote maps to "RN", so code strings don't always follow field names; refer to the
        /// constant rather than a literal.
        /// </summary>
        [Description("Delete Note")]
        public const string DeleteNote = "RN";

        [Description("Sync Token")]
        public const string SyncToken = "SYNT";


        /// <summary>
        /// Labels come from descriptions, so DeleteToken is listed as "Delete" and ReadToken as
        /// "Read Token"; a string field without [Description] makes the lookup throw.
        /// </summary>
        public static object GetTokenOperationList()
        {
            return typeof(TokenOperations).GetFields()
                .Where(x => x.FieldType == typeof(string))
                .Select(field => new
                {
                    Text = ((DescriptionAttribute)field.GetCustomAttributes(false).Where(x => x.GetType() == typeof(DescriptionAttribute)).FirstOrDefault()).Description,
                    Id = field.GetValue(null)
                }).ToList();
        }
    }
}
