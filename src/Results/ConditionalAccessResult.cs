/*
 * Holds a conditional access policy assessment, plus a nullable workflow, policy name and workflow
 * name.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Results
{
    public class ConditionalAccessResult
    {
        public ConditionalAccessPolicyAssessment Assessment { get; set; }
        public AuthenticationWorkflow? AuthenticationWorkflow { get; set; }
        public string? ConditionalAccessPolicyName { get; set; }
        public string? WorkflowName { get; set; }
    }
}
