/*
 * Groups SafeId service installs for one organisation under a single token product and OTP token
 * policy. Each entry in InstallRequests then carries its own request id, token, email, user uuid,
 * account details and SasIdentity.
 */
#nullable enable

using ApplicationCore.Entities;
using ApplicationCore.Entities.Email;
using System.Collections.Generic;

namespace ApplicationCore.Requests {
    public class SafeIdServiceBulkInstallActionRequest { 
        public SafeIdServiceBulkInstallActionRequest(Organisation organisation, OathOtpTokenProduct oathOtpTokenProduct, OtpTokenPolicy otpTokenPolicy) { 
            Organisation = organisation;
            OathOtpTokenProduct = oathOtpTokenProduct;
            OtpTokenPolicy = otpTokenPolicy;
            // Starts empty. There is no add helper, so callers append to InstallRequests directly.
            InstallRequests = new List<SafeIdServiceBulkInstallRequest>();

        }

        public Organisation Organisation { get; set; }
        public OathOtpTokenProduct OathOtpTokenProduct { get; set; }
        public OtpTokenPolicy OtpTokenPolicy { get; set; }
        public List<SafeIdServiceBulkInstallRequest> InstallRequests { get; set; }


    }

    
    public class SafeIdServiceBulkInstallRequest { 
        public string RequestId { get; set; }
        public OathOtpToken OathOtpToken { get; set; }
        public EmailAddress EmailAddress { get; set; }
        public string UserUuid { get; set; }
        public string Password { get; set; }
        public string AccountName { get; set; }

        public string SasIdentity { get; set; }

    }

}
