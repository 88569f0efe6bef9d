/*
 * Declares token asset-number updates, either one at a time with a result or in bulk with no
 * return value, plus an OnTaskProgress event that lets subscribers follow the progress of work.
 */
using ApplicationCore.EventArguments;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using System;
using System.Threading.Tasks;

namespace ApplicationCore.Interfaces
{
    public interface IAssetService
    {
        event EventHandler<ProgressEventArgs> OnTaskProgress;

        Task<TokenAssetNumberUpdateResult> UpdateTokenAssetNumber(TokenAssetNumberUpdateRequest request);

        Task BulkTokenAssetNumberUpdate(BulkTokenAssetNumberUpdateRequest bulkRequest);
    }
}
