/*
 * Custom attribute pairing a description string with an ErrorSeverity, both fixed at construction;
 * each ErrorType member in Enums.cs carries one alongside its Display name.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Attributes
{
    public class ErrorAttribute : System.Attribute
    {
        private string description;
        private ErrorSeverity errorSeverity;

        public ErrorAttribute(string description, ErrorSeverity errorSeverity)
        {
            this.description = description;
            this.errorSeverity = errorSeverity;
        }

        public virtual string Description => description;
        public virtual ErrorSeverity ErrorSeverity => errorSeverity;
    }
}
