namespace ApplicationCore.Results
{
    /// <summary>
    /// Outcome for one token ownership record in a bulk app call.
    /// </summary>
    public class SafeIdAppCloudServiceBulkTokenResult
    {
        public string TokenOwnershipId { get; set; }

        /// <summary>
        /// I.e. for a header activation failure, and we should not attempt to re-activate the token header. 
        /// I.e. No point in trying to activate it again because it has already been activated with a different customer key in the SafeID Asset registry backend
        /// </summary>
        public string? ErrorMessage { get; set; } // This will only be set as "TokenHeaderActivationFailure" as an string which has special meaning within the iOS and Android SafeID Apps
    }
}
