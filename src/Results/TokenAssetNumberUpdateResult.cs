/*
 * Outcome for one token in an asset number update: the token is named by manufacturer, product and
 * model codes and its serial number, with the new asset number, a success flag and an error.
 */
using System;

namespace ApplicationCore.Results
{
    public class TokenAssetNumberUpdateResult
    {
        public Guid? RequestId { get; set; }
        public string ManufacturerCode { get; set; }
        public string ProductCode { get; set; }
        public string ModelCode { get; set; }
        public string NewAssetNumber { get; set; }
        public string SerialNumber { get; set; }
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
    }
}
