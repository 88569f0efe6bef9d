/*
 * Creates and edits token batches; editing takes the same fields plus the id of the batch to
 * change.
 */
namespace ApplicationCore.Interfaces;

public interface ITokenBatchService
{
    Task CreateTokenBatch(string batchName, int tokenProductId, string batchRange, DateTime dateOfBirth, int averageTimeSkewInSecondsPerYear);

    Task EditTokenBatch(int tokenBatchId, string batchName, int tokenProductId, string batchRange, DateTime dateOfBirth, int averageTimeSkewInSecondsPerYear);
}
