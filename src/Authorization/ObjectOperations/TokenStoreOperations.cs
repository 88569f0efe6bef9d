/*
 * Token store permission codes, the usual create, read, update and delete plus moving and
 * importing tokens, exposed as label and code pairs by reflection.
 */
using System.Reflection;
using System.Linq;
using System.ComponentModel;

namespace ApplicationCore.Authorization.ObjectOperations
{
    public static class TokenStoreOperations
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
        /// MVT and IMT appear only in this class; RD, UP, CR and DE share their strings with the
        /// other operation classes.
        /// </summary>
        [Description("Move Token")]
        public const string MoveToken = "MVT";

        [Description("Import Token")]
        public const string ImportToken = "IMT";

        /// <summary>
        /// Returns entries like {Text = "Import Token", Id = "IMT"}; every public string field
        /// needs a [Description] for the lookup to succeed.
        /// </summary>
        public static object GetTokenStoreOperationList()
        {
            return typeof(TokenStoreOperations).GetFields()
                .Where(x => x.FieldType == typeof(string))
                .Select(field => new
                {
                    Text = ((DescriptionAttribute)field.GetCustomAttributes(false).Where(x => x.GetType() == typeof(DescriptionAttribute)).FirstOrDefault()).Description,
                    Id = field.GetValue(null)
                }).ToList();
        }
    }
}
