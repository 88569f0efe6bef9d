/*
 * Temporary access pass settings alone, without the user, the identity source or any RequestBase
 * fields.
 */
using System;

namespace ApplicationCore.Requests
{
    public class AzureCreateTemporaryAccessPassRequest
    {
        public DateTimeOffset? StartDateTime { get; set; }
        public int? LifeTimeInMinutes { get; set; }
        public bool IsUsableOnce { get; set; }
    }
}
