/*
 * Plain data for creating an Okta identity source; it carries none of the requester fields from
 * RequestBase.
 */
namespace ApplicationCore.Requests
{
    public class OktaIdentitySourceCreationRequest
    {
        public string Name { get; set; }
        public string OktaDomain { get; set; }
        public string OktaApiKey { get; set; }

    }
}
