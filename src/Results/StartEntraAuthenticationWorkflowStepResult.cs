/*
 * Whether an Entra workflow step started, with an error message and an entropy string.
 */
namespace ApplicationCore.Results
{
    public class StartEntraAuthenticationWorkflowStepResult
    {
        public bool Started { get; set; }
        public string ErrorMessage { get; set; }
        public string Entropy { get; set; }

    }
}
