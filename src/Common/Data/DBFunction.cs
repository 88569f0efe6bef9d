/*
 * Pairs a name with the interpolated SQL that CreateDbFunctions executes.
 */
namespace ApplicationCore.Common.Data
{
    public class DBFunction
    {
        public string Name { get; set; }
        public FormattableString Function { get; set; }
        public DBFunction()
        {

        }
    }
}
