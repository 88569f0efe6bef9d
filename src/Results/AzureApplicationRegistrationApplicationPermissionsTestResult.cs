/*
 * Collects a pass flag and error messages, with the list created empty in the constructor so
 * callers can add to it without a null check.
 */
namespace ApplicationCore.Results;
public class AzureApplicationRegistrationApplicationPermissionsTestResult
{
    public AzureApplicationRegistrationApplicationPermissionsTestResult()
    {
        ErrorMessages = new List<string>();
    }
    public bool Pass { get; set; }
    public List<string> ErrorMessages { get; set; }
}
