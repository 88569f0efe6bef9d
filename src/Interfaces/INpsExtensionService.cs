/*
 * Handles MFA check and verify requests, and each returns object. The check also takes a client id
 * and request URL; verify takes an stsUrl.
 */
using ApplicationCore.Requests;

namespace ApplicationCore.Interfaces;

public interface INpsExtensionService
{
    Task<object> MfaCheck(NpsExtensionMfaCheckRequest mfaCheckRequest, string clientId, string requestUrl);
    Task<object> Verify(NpsExtensionVerifyRequest verifyRequest, string stsUrl);
}
