/*
 * Holds a success flag and a nullable error message for an assignment outcome.
 */
namespace ApplicationCore.Results;
public class AssignApplicationDomainResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
