/*
 * Success flag plus a nullable error message for clearing all of a token's assignments.
 */
namespace ApplicationCore.Results;
public class RemoveAllTokenAssignmentsFromTokenResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
