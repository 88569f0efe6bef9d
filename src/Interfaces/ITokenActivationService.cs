/*
 * Defines token activation: self-registration and self-activation options worked out from a user
 * or session, activation of an assignment by id with a workflow step response, activation codes
 * sent by channel, revealed or emailed, and creation and update of activation policies.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace ApplicationCore.Interfaces;

public interface ITokenActivationService
{
    Task<TokenSelfRegistrationActivationOptionsResult> ProcessTokenSelfRegistration(AuthenticationUser authenticationUser, TokenAssignment tokenAssignment);
    Task<TokenSelfActivationOptions> GetTokenSelfActivationOptions(SessionData sessionData);
    Task<TokenActivationResult> ActivateToken(int tokenAssignmentId, string username, WorkflowStepResponseType responseType, object response);
    Task<SendActivationCodeResult> SendActivationCode(string sessionId, string channel);
    Task UpdateTokenActivationPolicy(TokenActivationPolicyUpdateRequest request);
    Task CreateTokenActivationPolicy(TokenActivationPolicyCreateRequest tokenActivationPolicyCreateRequest);
    Task<CreateTokenActivationCodeResult> CreateTokenActivationCode(CreateTokenActivationCodeRequest request);
    Task<RevealActivationCodeResult> RevealActivationCode(RevealTokenActivationCodeRequest request);
    /// <summary>
    /// Returns the same RevealActivationCodeResult type as RevealActivationCode.
    /// </summary>
    Task<RevealActivationCodeResult> EmailActivationCode(EmailTokenActivationCodeRequest request);
}
