/*
 * Links a bulk token request to the Okta user found for it, or to an error.
 */
using ApplicationCore.Entities;
using ApplicationCore.Requests;

namespace ApplicationCore.Results;
public class OktaUserLookupResult
{
    public BulkTokenRequest Request { get; set; }
    public string Error { get; set; }
    public OktaUser? OktaUser { get; set; }
}
