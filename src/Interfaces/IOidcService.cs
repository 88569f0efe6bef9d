/*
 * Processes authorisation requests from a URL and parameter dictionary. It also fetches an
 * OidcResult for a completed workflow by session id and processes token requests from parameters.
 */
using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace ApplicationCore.Interfaces;

public interface IOidcService
{
    Task<OidcAuthorisationResult> ProcessAuthorisationRequest(string requestUrl,
        Dictionary<string, string> requestParameters);

    Task<OidcResult> TryToGetOidcResultForCompletedWorkflow(string sessionId);
    Task<OidcTokenResponseResult> ProcessTokenRequest(Dictionary<string, string> requestParameters);
}
