/*
 * Adds IIdentitySourceRequest work and resets a processor by its id.
 */
namespace ApplicationCore.Interfaces;

public interface IRequestProcessingManagementService
{
    Task AddTask(IIdentitySourceRequest identitySourceRequest);
    Task ResetProcessor(string processorId);
}
