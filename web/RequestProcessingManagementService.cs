using System.Collections.Concurrent;
using ApplicationCore.Interfaces;

namespace Web;

/// <summary>
/// The request queue: requests of one processor run one after another, each with the service of
/// its GetServiceType taken from a fresh scope. ResetProcessor drops what is queued for that
/// processor and cancels the request that is running.
/// </summary>
public class RequestProcessingManagementService : IRequestProcessingManagementService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<RequestProcessingManagementService> _logger;
    private readonly ConcurrentDictionary<string, Processor> _processors = new();

    public RequestProcessingManagementService(IServiceScopeFactory scopeFactory,
        ILogger<RequestProcessingManagementService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public Task AddTask(IIdentitySourceRequest identitySourceRequest)
    {
        var processor = _processors.GetOrAdd(identitySourceRequest.GetProcessorId, _ => new Processor());
        lock (processor)
        {
            var cancellation = processor.Cancellation;
            processor.Tail = processor.Tail.ContinueWith(_ => Run(identitySourceRequest, cancellation.Token),
                TaskScheduler.Default).Unwrap();
        }
        return Task.CompletedTask;
    }

    public Task ResetProcessor(string processorId)
    {
        if (_processors.TryGetValue(processorId, out var processor))
        {
            lock (processor)
            {
                processor.Cancellation.Cancel();
                processor.Cancellation = new CancellationTokenSource();
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Completes when everything queued for the processor so far has run.
    /// </summary>
    public Task WaitForProcessor(string processorId) =>
        _processors.TryGetValue(processorId, out var processor) ? processor.Tail : Task.CompletedTask;

    private async Task Run(IIdentitySourceRequest request, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService(request.GetServiceType);
            await request.ProcessRequest(service, request, cancellationToken);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Request of processor {ProcessorId} failed", request.GetProcessorId);
        }
    }

    private class Processor
    {
        public Task Tail = Task.CompletedTask;
        public CancellationTokenSource Cancellation = new();
    }
}
