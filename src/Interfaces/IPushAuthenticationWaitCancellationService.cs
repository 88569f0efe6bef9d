/*
 * Holds a CancellationTokenSource per request id along with an expiration date, so the waiting
 * task for a request can be cancelled by its id.
 */
namespace ApplicationCore.Interfaces;

public interface IPushAuthenticationWaitCancellationService
{
    void AddRequest(string requestId, DateTime expirationDate, CancellationTokenSource CancellationTokenSource);

    void CancelWaitTaskAssociatedWithRequest(string requestId);
}
