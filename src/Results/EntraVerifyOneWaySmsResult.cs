/*
 * Holds a non-nullable authentication outcome and an error message string.
 */
namespace ApplicationCore.Results;
public class EntraVerifyOneWaySmsResult
{
    public bool AuthenticationResult { get; set; }
    public string ErrorMessage { get; set; }
}
