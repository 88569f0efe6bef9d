/*
 * Immutable test outcome whose pass flag and error message are set once through the constructor
 * and exposed read-only.
 */
namespace ApplicationCore.Results
{
    public class AzureGlobalAdminTestResult
    {
        public AzureGlobalAdminTestResult(bool pass, string errorMessage)
        {
            this.Pass = pass;
            this.ErrorMessage = errorMessage;
        }

        public bool Pass { get; }
        public string ErrorMessage { get; }
    }
}
