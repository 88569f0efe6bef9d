/*
 * Declares a session-based authentication workflow. StartSession takes a request and returns an
 * AgentInstruction. Later calls that take a session id string advance the workflow from a step
 * response, switch the current step's auth method or authenticator, self-register RFID or
 * device-fingerprint tokens, or start an Entra step. Workflow definitions are created, updated and
 * deleted through request objects. GetSessionDataForCompletedWorkflow is the only synchronous
 * member.
 */
using ApplicationCore.Entities;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using System.Threading.Tasks;

namespace ApplicationCore.Interfaces;

public interface IAuthenticationWorkflowService
{
    Task<AgentInstruction> StartSession(StartSessionRequest request);

    Task<AgentInstruction> ProcessWorkflowStepResponse(ProcessWorkflowStepResponseRequest processWorkflowStepResponseRequest);

    Task<AgentInstruction> ChangeCurrentStepAuthMethod(string sessionId, string newAuthCode);

    Task<AgentInstruction> ChangeCurrentStepAuthenticator(string sessionId, string authenticatorId);

    Task DeleteAuthenticationWorkflow(AuthenticationWorkflowDeletionRequest authenticationWorkflowDeletionRequest);

    Task UpdateAuthenticationWorkflow(AuthenticationWorkflowUpdateRequest authenticationWorkflowUpdateRequest);

    Task CreateAuthenticationWorkflow(AuthenticationWorkflowCreateRequest authenticationWorkflowCreateRequest);

    SessionData GetSessionDataForCompletedWorkflow(string sessionId);

    Task<SelfRegisterRfidTokenResult> SelfRegisterRfidToken(string sessionId, int tokenProductId, string serialNumber, string uid, string pin, string authorisationCode);

    /// <summary>
    /// Unlike the RFID variant, this takes no token product id or uid and passes the secret as raw
    /// bytes.
    /// </summary>
    Task<SelfRegisterRfidTokenResult> SelfRegisterDeviceFingerprintToken(string sessionId, string serialNumber, byte[] secretData, string pin, string authorisationCode);

    /// <summary>
    /// The result is typed only as object, so callers must know the shape of the data they receive.
    /// </summary>
    Task<object> GetDeviceFingerprintResetRequestData(string sessionId, string serialNumber, string code);

    Task<StartEntraAuthenticationWorkflowStepResult> StartEntraAuthenticationWorkflowStep(string sessionId);
}
