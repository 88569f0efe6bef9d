// Stand-in for the Salesforce API of the SafeID package: an in-memory Salesforce org per Salesforce
// identity source (users and their OATH tokens). Tests fill it with AddUser and AddToken;
// AssignToken, UnassignSalesForceUserToken and the bulk calls add and remove tokens, which later
// calls see.
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace Stubs;

public class SalesForceService : ISalesForceService
{
    private class SalesForceOrg
    {
        public Dictionary<string, SalesForceUser> Users { get; } = new();
        public List<SalesForceToken> Tokens { get; } = new();
    }

    private readonly Dictionary<int, SalesForceOrg> _orgs = new();

    private SalesForceOrg Of(int identitySourceId)
    {
        if (!_orgs.TryGetValue(identitySourceId, out var org))
        {
            org = new SalesForceOrg();
            _orgs[identitySourceId] = org;
        }

        return org;
    }

    /// <summary>
    /// Id, Username, FirstName, LastName and Email are kept; OrgId and IdentitySourceId are set from
    /// the identity source on each lookup.
    /// </summary>
    public void AddUser(int identitySourceId, SalesForceUser user)
    {
        Of(identitySourceId).Users[user.Id] = user;
    }

    /// <summary>
    /// Id, UserId, TokenProductType, TokenProductDisplayName, Activated and PinSet are kept.
    /// </summary>
    public void AddToken(int identitySourceId, SalesForceToken token)
    {
        Of(identitySourceId).Tokens.Add(token);
    }

    private static SalesForceUser Copy(SalesForceIdentitySource source, SalesForceUser user) => new()
    {
        Id = user.Id, Username = user.Username, FirstName = user.FirstName, LastName = user.LastName,
        Email = user.Email, OrgId = source.OrgId, IdentitySourceId = source.IdentitySourceId
    };

    private SalesForceToken Copy(SalesForceIdentitySource source, SalesForceToken token)
    {
        var user = FindById(source, token.UserId);
        return new SalesForceToken
        {
            Id = token.Id, UserId = token.UserId, User = user ?? new SalesForceUser(), TokenProductType = token.TokenProductType,
            TokenProductDisplayName = token.TokenProductDisplayName, Activated = token.Activated, PinSet = token.PinSet
        };
    }

    private SalesForceUser FindById(SalesForceIdentitySource source, string id) =>
        id != null && Of(source.IdentitySourceId).Users.TryGetValue(id, out var user) ? Copy(source, user) : null;

    /// <summary>
    /// Usernames match ignoring case, as in Salesforce.
    /// </summary>
    private SalesForceUser FindByUsername(SalesForceIdentitySource source, string username)
    {
        var user = Of(source.IdentitySourceId).Users.Values
            .FirstOrDefault(x => string.Equals(x.Username, username, StringComparison.OrdinalIgnoreCase));
        return user == null ? null : Copy(source, user);
    }

    /// <summary>
    /// Salesforce holds only TOTP tokens with a 30 second step; an unknown user or another kind of
    /// token gives an error message, otherwise the new token's id.
    /// </summary>
    private (string TokenId, string Error) Assign(SalesForceIdentitySource source, string userId, OathOtpToken oathOtpToken)
    {
        if (FindById(source, userId) == null)
        {
            return (null, $"User {userId} not found");
        }

        if (oathOtpToken.TokenProduct is OathOtpTokenProduct product &&
            (product.Algorithm != "TOTP" || product.TimeInterval != 30))
        {
            return (null, "Sales Force only works with TOTP OATH Tokens with a 30 second time interval");
        }

        var token = new SalesForceToken
        {
            Id = "0Ht" + Guid.NewGuid().ToString("N")[..15],
            UserId = userId,
            TokenProductType = TokenProductType.OathOtpToken,
            TokenProductDisplayName = oathOtpToken.TokenProduct?.DisplayName,
            Activated = true
        };
        AddToken(source.IdentitySourceId, token);
        return (token.Id, null);
    }

    private bool Unassign(SalesForceIdentitySource source, string tokenId) =>
        Of(source.IdentitySourceId).Tokens.RemoveAll(x => x.Id == tokenId) > 0;

    public Task<SalesForcePaginatedList<SalesForceUser>> GetSalesForceUsers(SalesForceIdentitySource salesForceIdentitySource, string query, int pageSize, int pageRequested) =>
        throw new NotImplementedException();

    public Task<int> GetSalesForceUsersCount(SalesForceIdentitySource salesForceIdentitySource, string query) =>
        throw new NotImplementedException();

    /// <summary>
    /// Copies of the user's tokens (the caller changes them); an empty list for an unknown user.
    /// </summary>
    public Task<List<SalesForceToken>> GetSalesForceTokensByUserId(SalesForceIdentitySource salesForceIdentitySource, string salesForceUserId)
    {
        return Task.FromResult(Of(salesForceIdentitySource.IdentitySourceId).Tokens
            .Where(x => x.UserId == salesForceUserId)
            .Select(x => Copy(salesForceIdentitySource, x))
            .ToList());
    }

    public Task<SalesForceTokenUnassignmentResult> UnassignSalesForceUserToken(SalesForceIdentitySource salesForceIdentitySource, string salesForceTokenId)
    {
        return Task.FromResult(Unassign(salesForceIdentitySource, salesForceTokenId)
            ? new SalesForceTokenUnassignmentResult()
            : new SalesForceTokenUnassignmentResult
            {
                Error = true,
                ErrorCode = "NOT_FOUND",
                ErrorMessage = $"Token {salesForceTokenId} not found"
            });
    }

    public Task<SalesForceTokenAssignmentResult> AssignToken(SalesForceIdentitySource salesForceIdentitySource, string salesForceUserId, OathOtpToken oathOtpToken)
    {
        var (tokenId, error) = Assign(salesForceIdentitySource, salesForceUserId, oathOtpToken);
        return Task.FromResult(error == null
            ? new SalesForceTokenAssignmentResult { SalesForceTokenId = tokenId }
            : new SalesForceTokenAssignmentResult { Error = true, ErrorCode = "INVALID_REQUEST", ErrorMessage = error });
    }

    /// <summary>
    /// Null when the user is not in the org.
    /// </summary>
    public Task<SalesForceUser> GetSalesForceUser(SalesForceIdentitySource salesForceIdentitySource, string id)
    {
        return Task.FromResult(FindById(salesForceIdentitySource, id));
    }

    /// <summary>
    /// One result per username, in order; SalesForceUser stays null for an unknown username.
    /// </summary>
    public Task<List<SalesForceUserLookupResult>> BulkSalesForceUserLookup(SalesForceIdentitySource salesForceIdentitySource, List<string> usernames)
    {
        return Task.FromResult(usernames
            .Select(x => new SalesForceUserLookupResult(x) { SalesForceUser = FindByUsername(salesForceIdentitySource, x) })
            .ToList());
    }

    public Task<List<SalesForceBulkVersionTokenAssignmentResult>> BulkTokenAssignment(SalesForceIdentitySource salesForceIdentitySource, List<SalesForceBulkVersionTokenAssingmentRequest> assignmentRequests)
    {
        return Task.FromResult(assignmentRequests.Select(x =>
        {
            var (tokenId, error) = Assign(salesForceIdentitySource, x.SalesForceUserId, x.OathOtpToken);
            return new SalesForceBulkVersionTokenAssignmentResult { RequestId = x.RequestId, SalesForceTokenId = tokenId, ErrorMessage = error };
        }).ToList());
    }

    public Task<List<SalesForceBulkVersionTokenUnassignmentResult>> BulkTokenUnassignment(SalesForceIdentitySource salesForceIdentitySource, List<SalesForceBulkVersionTokenUnassingmentRequest> unassingmentRequests)
    {
        return Task.FromResult(unassingmentRequests.Select(x => new SalesForceBulkVersionTokenUnassignmentResult
        {
            RequestId = x.RequestId,
            ErrorMessage = Unassign(salesForceIdentitySource, x.SalesForceTokenId) ? null : $"Token {x.SalesForceTokenId} not found"
        }).ToList());
    }

    /// <summary>
    /// pageRequested counts from 1. A query matches the token's user by part of the username, first
    /// name, last name or email, ignoring case.
    /// </summary>
    public Task<SalesForcePaginatedList<SalesForceToken>> GetSalesForceTokens(SalesForceIdentitySource salesForceIdentitySource, string query, int pageSize, int pageRequested)
    {
        var page = new SalesForcePaginatedList<SalesForceToken>();
        page.SalesForceObjects.AddRange(Of(salesForceIdentitySource.IdentitySourceId).Tokens
            .Select(x => Copy(salesForceIdentitySource, x))
            .Where(x => string.IsNullOrWhiteSpace(query) ||
                        new[] { x.User.Username, x.User.FirstName, x.User.LastName, x.User.Email }
                            .Any(v => v != null && v.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .Skip((pageRequested - 1) * pageSize)
            .Take(pageSize));
        return Task.FromResult(page);
    }

    public Task<int> GetSalesForceTokensCount(SalesForceIdentitySource salesForceIdentitySource, string query) =>
        throw new NotImplementedException();

    /// <summary>
    /// SalesForceUser stays null for an unknown username.
    /// </summary>
    public Task<SalesForceUserLookupResult> GetSalesForceUserByUsername(SalesForceIdentitySource salesForceIdentitySource, string username)
    {
        return Task.FromResult(new SalesForceUserLookupResult(username)
        {
            SalesForceUser = FindByUsername(salesForceIdentitySource, username)
        });
    }
}
