/*
 * Works against an Okta identity source. Paged user and group queries take a query and a nextLink
 * and return OktaPaginatedList, and single lookups take an id or a login. Tokens can be listed,
 * assigned from an OathOtpToken, or unassigned by factor id. It can also create an application in
 * Okta and build a dictionary of users keyed by id.
 */
using ApplicationCore.Entities;
using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace ApplicationCore.Interfaces;

public interface IOktaService
{
    Task<OktaPaginatedList<OktaUser>> GetOktaUsers(OktaIdentitySource oktaIdentitySource, string query,
        string nextLink);

    Task<OktaUser> GetOktaUser(OktaIdentitySource oktaIdentitySource, string id);
    Task<List<OktaFactor>> GetOktaUserTokens(OktaIdentitySource oktaIdentitySource, string id);

    Task<OktaTokenUnassignmentResult> UnassignOktaUserToken(OktaIdentitySource oktaIdentitySource, string userId,
        string factorId);

    /// <summary>
    /// This takes an OktaIdentitySource even though the parameter is named azureAdIdentitySource.
    /// </summary>
    Task<OktaTokenAssignmentResult> AssignToken(OktaIdentitySource azureAdIdentitySource, string oktaUserId,
        OathOtpToken oathOtpToken);

    Task<OktaUser> GetOktaUserByLogin(OktaIdentitySource oktaIdentitySource, string login);
    Task<OktaServiceAppCreationResult> CreateApplicationInOkta(OktaIdentitySourceCreationRequest request);
    /// <summary>
    /// The bulk lookup takes a BulkTokenRequest and returns an OktaUserLookupResult rather than a
    /// single OktaUser.
    /// </summary>
    Task<OktaUserLookupResult> GetOktaUserByLoginBulkVersion(OktaIdentitySource oktaIdentitySource, BulkTokenRequest request);
    Task<List<OktaGroup>> GetOktaUserGroups(OktaIdentitySource oktaIdentitySource, string id);
    Task<OktaPaginatedList<OktaGroup>> GetOktaGroups(OktaIdentitySource oktaIdentitySource, string query, string nextLink);
    Task<OktaGroup> GetOktaGroup(OktaIdentitySource oktaIdentitySource, string id);
    Task<Dictionary<string, OktaUser>> GetOktaUserByIdMap(OktaIdentitySource oktaIdentitySource);
}
