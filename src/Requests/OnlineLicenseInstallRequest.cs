/*
 * Carries an online license install for one org, with the license key, machine-id flags and app
 * names.
 */
using System;
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class OnlineLicenseInstallRequest : RequestBase
    {
        public OnlineLicenseInstallRequest(string permissionsClaimValue,ServiceType serviceType,string nameOfUserMakingRequest, string userIdMakingRequest )
            :base(serviceType,nameOfUserMakingRequest, userIdMakingRequest)
        {
            // It is the only RequestBase subclass here whose constructor fills RequestId and
            // PermissionsClaimValue, the two fields the base constructor leaves unset. Each
            // instance gets a fresh GUID in its 36-character hyphenated form, so each request gets
            // a distinct id.
            RequestId = Guid.NewGuid().ToString();
            PermissionsClaimValue = permissionsClaimValue;
        }

        public int OrgId { get; set; }
        public string LicenseKey { get; set; }
        public bool UseDbValueForCacMachineId { get; set; }
        public bool UseDbValueForUcMachineId { get; set; }

        public string  CacAppNameFromSacConfig { get; set; }
        public string UcAppNameFromSacConfig { get; set; }
    }
}
