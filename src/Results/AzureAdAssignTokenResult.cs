/*
 * Pairs an error text with a flag that marks an activation error.
 */
namespace ApplicationCore.Results;
public class AzureAdAssignTokenResult
{
    public string Error { get; set; }
    public bool ActivationError { get; set; }
}
