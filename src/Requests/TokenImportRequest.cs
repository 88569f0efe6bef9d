namespace ApplicationCore.Requests
{
    /// <summary>
    /// One token (one row) of a BulkTokenImportRequest.
    /// </summary>
    public class TokenImportRequest
    {
        public string RequestId { get; set; }

        public string SerialNumber { get; set; }

        /// <summary>
        /// OATH: the key in the import's encoding; RFID: the UID in hex; grid card: the seed string
        /// of GridWidth times GridHeight characters.
        /// </summary>
        public string Secret { get; set; }

        /// <summary>
        /// Null leaves the stored value (or 0 for a new or re-keyed token).
        /// </summary>
        public int? TimeSkewOrCounter { get; set; }

        public string AssetNumber { get; set; }

        /// <summary>
        /// Whether the row carried an asset number column at all; a blank one then clears it.
        /// </summary>
        public bool AssetNumberProvided { get; set; }

        public byte GridWidth { get; set; }

        public byte GridHeight { get; set; }
    }
}
