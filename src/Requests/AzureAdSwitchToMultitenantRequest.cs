/*
 * Input for switching an Azure identity source to multitenant; its constructor passes a null user
 * name and id to RequestBase, so no requesting user is given.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class AzureAdSwitchToMultitenantRequest : RequestBase
    {
        public AzureAdSwitchToMultitenantRequest(ServiceType serviceType)
            : base(serviceType, null, null)
        {
        }

        public int AzureIdentitySourceId { get; set; }
        public string HostAndPathBaseForAdminConsentUrl { get; set; }
    }
}
