/*
 * Updates token condition asynchronously, and reports progress through OnTaskProgress events that
 * callers can subscribe to.
 */
using ApplicationCore.EventArguments;
using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace ApplicationCore.Interfaces;

public interface ITokenConditionService
{
    event EventHandler<ProgressEventArgs> OnTaskProgress;
    Task<TokenUpdateConditionResult> UpdateTokenCondition(TokenUpdateConditionRequest request);
}
