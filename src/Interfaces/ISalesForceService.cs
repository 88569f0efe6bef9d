using ApplicationCore.Entities;
using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace ApplicationCore.Interfaces;

/// <summary>
/// Service for listing users and tokens in Salesforce.
/// </summary>
public interface ISalesForceService
{
    /// <summary>
    /// Gets SafeID users from Salesforce service provider.
    /// </summary>
    /// <param name="salesForceIdentitySource">Configuration details for this Salesforce identity source.</param>
    /// <param name="query">An optional search query to give back results for specific Salesforce users.</param>
    /// <param name="pageSize">The number of records to give back in the list.</param>
    /// <param name="pageRequested">Refines the records using pagination.</param>
    /// <returns>List of users fetched from salesforce. The cursor object represents this list behind the scenes</returns>
    Task<SalesForcePaginatedList<SalesForceUser>> GetSalesForceUsers(SalesForceIdentitySource salesForceIdentitySource, string query, int pageSize, int pageRequested);

    /// <summary>
    /// In order to paginate the user results from Salesforce then we need to figure out the amount of users
    /// that Salesforce has. The user object uses a cursor to handle pagination in the front end SafeID application
    /// therefore this method gives back an integer based on Salesforce users.
    /// </summary>
    /// <param name="salesForceIdentitySource">Configuration details for this Salesforce identity source.</param>
    /// <param name="query">An optional search query to give back results for specific Salesforce users.</param>
    /// <returns>Count of users fetched from salesforce</returns>
    Task<int> GetSalesForceUsersCount(SalesForceIdentitySource salesForceIdentitySource, string query);

    /// <summary>
    /// Gets a salesforce user's tokens
    /// </summary>
    /// <param name="salesForceIdentitySource">Configuration details for this Salesforce identity source.</param>
    /// <param name="salesForceUserId">The salesforce user id that you want to get tokens for</param>
    /// <returns>Returns a list of tokens assigned to the user</returns>
    Task<List<SalesForceToken>> GetSalesForceTokensByUserId(SalesForceIdentitySource salesForceIdentitySource, string salesForceUserId);

    /// <summary>
    /// Endpoint unassigns a token from a salesforce userone by the token's id.
    /// </summary>
    /// <param name="salesForceIdentitySource">Configuration details for this Salesforce identity source.</param>
    /// <param name="salesForceTokenId">The id of the token to unassign from the SafeId user.</param>
    /// <returns>If the request succeeds it will return true</returns>
    Task<SalesForceTokenUnassignmentResult> UnassignSalesForceUserToken(
        SalesForceIdentitySource salesForceIdentitySource,
        string salesForceTokenId);

    /// <summary>
    /// Assigns a token to a salesforce user.
    /// </summary>
    /// <param name="salesForceIdentitySource">Configuration details for this Salesforce identity source.</param>
    /// <param name="salesForceUserId">The user's id in salesforce.</param>
    /// <param name="oathOtpToken">The oath token iteself</param>
    Task<SalesForceTokenAssignmentResult> AssignToken(SalesForceIdentitySource salesForceIdentitySource, string salesForceUserId, OathOtpToken oathOtpToken);

    /// <summary>
    /// Gets the salesforce user information by the user id
    /// </summary>
    /// <param name="salesForceIdentitySource">Configuration details for this Salesforce identity source.</param>
    /// <param name="id">Id of the user in Salesforce</param>
    /// <returns>Returns the user information</returns>
    Task<SalesForceUser> GetSalesForceUser(SalesForceIdentitySource salesForceIdentitySource, string id);

    /// <summary>
    /// Sends a request to SalesForce API to retrieve the profiles of users with provided usernames.
    /// </summary>
    /// <param name="usernames">List of usernames to retrieve in bulk.</param>
    Task<List<SalesForceUserLookupResult>> BulkSalesForceUserLookup(SalesForceIdentitySource salesForceIdentitySource, List<string> usernames);

    /// <summary>
    /// Sends a request to SalesForce API to bulk assign tokens to users.
    /// </summary>
    /// <param name="salesForceIdentitySource"></param>
    /// <param name="assignmentRequests"></param>
    /// <returns>The response result from the API call.</returns>
    Task<List<SalesForceBulkVersionTokenAssignmentResult>> BulkTokenAssignment(SalesForceIdentitySource salesForceIdentitySource, List<SalesForceBulkVersionTokenAssingmentRequest> assignmentRequests);

    /// <summary>
    /// Sends a request to SalesForce API to bulk unassign tokens from users.
    /// </summary>
    /// <returns>The response result from the API call.</returns>
    Task<List<SalesForceBulkVersionTokenUnassignmentResult>> BulkTokenUnassignment(SalesForceIdentitySource salesForceIdentitySource, List<SalesForceBulkVersionTokenUnassingmentRequest> unassingmentRequests);

    /// <summary>
    /// Gets Salesforce tokens from the service providers.
    /// </summary>
    /// <param name="salesForceIdentitySource">Configuration details for this Salesforce identity source.</param>
    /// <param name="query">An optional search query to give back results for specific Salesforce tokens.</param>
    /// <param name="pageSize">The number of records to give back in the list.</param>
    /// <param name="pageRequested">Refines the records using pagination.</param>
    /// <returns>List of tokens fetched from Salesforce. The cursor object represents this list behind the scenes</returns>
    Task<SalesForcePaginatedList<SalesForceToken>> GetSalesForceTokens(SalesForceIdentitySource salesForceIdentitySource, string query, int pageSize, int pageRequested);

    /// <summary>
    /// In order to paginate the token results from Salesforce then we need to figure out the amount of tokens
    /// that Salesforce has. The user object uses a cursor to handle pagination in the front end SafeID application
    /// therefore this method gives back an integer based on Salesforce tokens.
    /// </summary>
    /// <param name="salesForceIdentitySource">Configuration details for this Salesforce identity source.</param>
    /// <param name="query">An optional search query to give back results for specific Salesforce tokens.</param>
    /// <returns>Count of tokens fetched from Salesforce</returns>
    Task<int> GetSalesForceTokensCount(SalesForceIdentitySource salesForceIdentitySource, string query);

    /// <summary>
    /// Gets the salesforce user information by the user username
    /// </summary>
    /// <param name="salesForceIdentitySource">Configuration details for this Salesforce identity source.</param>
    /// <param name="username">Username of the user in Salesforce</param>
    /// <returns>Returns the user information</returns>
    Task<SalesForceUserLookupResult> GetSalesForceUserByUsername(SalesForceIdentitySource salesForceIdentitySource, string username);
}
