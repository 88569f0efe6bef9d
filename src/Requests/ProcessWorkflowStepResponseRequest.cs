/*
 * Carries one response to a workflow step within a session. Response is typed object, so a
 * consumer must cast it before use.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests {

    public class ProcessWorkflowStepResponseRequest {

        public string SessionId { get; set; }
        public WorkflowStepResponseType ResponseType { get; set; }
        public object Response  { get; set; }

        public bool ResponseMayContainStepAuthChange { get; set; }

        public string AuthenticatorId { get; set; }

    }

}
