/*
 * Starts processing from an EamStartRequest, and separately fetches an EamResult for a completed
 * workflow by session id.
 */
using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace ApplicationCore.Interfaces;

public interface IEamService
{
    Task<EamResult> ProcessRequest(EamStartRequest request);
    Task<EamResult> TryToGetEamDataForCompletedWorkflow(string sessionId);
}
