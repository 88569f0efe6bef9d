/*
 * Builds one batch of SafeId app cloud service installs for an organisation identified by Guid.
 * The action request holds the item list, and AddRequest wraps each ownership id, user identity
 * and token data into one item. #nullable enable marks these reference types as non-nullable by
 * annotation.
 */
#nullable enable

using ApplicationCore.Entities;
using System;
using System.Collections.Generic;

namespace ApplicationCore.Requests {

    public class SafeIdAppCloudServiceBulkInstallActionRequest { 

        /// <summary>
        /// The list is created here, so AddRequest works right after construction.
        /// </summary>
        public SafeIdAppCloudServiceBulkInstallActionRequest(Guid organisationUuid) { 
        
            OrganisationUuid = organisationUuid;
            Requests = new List<SafeIdAppCloudServiceBulkInstallRequest>();

        }

        public Guid OrganisationUuid { get; set; }
        public List<SafeIdAppCloudServiceBulkInstallRequest> Requests { get; set; }
        /// <summary>
        /// Appends without checking for duplicates, so the same ownership id added twice gives two
        /// items.
        /// </summary>
        public void AddRequest(string tokenOwnershipId, string userIdentity, SafeIdAppToken tokenData) {
            Requests.Add(new SafeIdAppCloudServiceBulkInstallRequest(tokenOwnershipId,
                                                                     userIdentity,
                                                                     tokenData));
        }
    }

    public class SafeIdAppCloudServiceBulkInstallRequest {

        public SafeIdAppCloudServiceBulkInstallRequest(string tokenOwnershipId, string userIdentity, SafeIdAppToken tokenData) { 
            
            TokenOwnershipId = tokenOwnershipId;
            UserIdentity = userIdentity;
            TokenData = tokenData;
        }

        public string TokenOwnershipId { get; set; }
        public string UserIdentity { get; set; }
        public SafeIdAppToken TokenData { get; set; }

    }

}
