/*
 * Input for replacing a user's temporary access pass in one request: it names the identity source
 * entity and the Azure user, then carries the settings for the new pass.
 */
using System;
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class AzureAdRemoveExistingTemporaryPassAndCreateNewTemporaryPassRequest : RequestBase
    {
        public AzureAdRemoveExistingTemporaryPassAndCreateNewTemporaryPassRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {
        }

        public AzureAdIdentitySource AzureAdIdentitySource { get; set; }
        public string AzureUserId { get; set; }
        public DateTimeOffset? StartDateTime { get; set; }
        /// <summary>
        /// Both the start and the lifetime are nullable, so either can be left unset; IsUsableOnce
        /// defaults to false.
        /// </summary>
        public int? LifeTimeInMinutes { get; set; }
        public bool IsUsableOnce { get; set; }
    }
}
