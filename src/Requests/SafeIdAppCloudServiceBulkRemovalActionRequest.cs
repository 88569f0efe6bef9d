/*
 * Collects the token ownership ids to remove from the SafeId app cloud service for one
 * organisation Guid. The list starts empty, and AddRequest appends to it.
 */
using ApplicationCore.Entities;
using System;
using System.Collections.Generic;

namespace ApplicationCore.Requests {

    public class SafeIdAppCloudServiceBulkRemovalActionRequest {

        public SafeIdAppCloudServiceBulkRemovalActionRequest(Guid organisationUuid) {

            OrganisationUuid = organisationUuid;
            Requests = new List<string>();
        }

        public Guid OrganisationUuid { get; set; }
        public List<string> Requests { get; set; }
        /// <summary>
        /// There is no duplicate check, so an id added twice appears twice.
        /// </summary>
        public void AddRequest(string tokenOwnershipId) {
            Requests.Add(tokenOwnershipId);
        }
    }
}
