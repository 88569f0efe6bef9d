/*
 * Repositories for tokens, group members, users, token assignments and activity logs, all working
 * on the scoped SecurityDbContext. The token repositories inherit EfRepository. Their updates load
 * the tracked entity, set fields on it and save, so only those fields change. A user's grid card,
 * RFID and device fingerprint tokens all come from TokenAssignmentRepository.AssignedTokens, which
 * starts from EfRepository's specification query over TokenAssignment. The ExecuteDeleteAsync
 * methods send a DELETE straight to the database without loading rows or calling SaveChanges, so
 * entities already tracked are not updated.
 */
using System.Linq.Expressions;
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Specifications;
using Microsoft.EntityFrameworkCore;

namespace Web;

/// <summary>
/// OATH OTP tokens and their drift state.
/// </summary>
public class OathTokenRepository(SecurityDbContext dbContext) : EfRepository<OathOtpToken>(dbContext), IOathTokenRepository
{
    /// <summary>
    /// AddAsync saves at once, so the token has its generated id when this completes.
    /// </summary>
    public async Task CreateOathOtpToken(OathOtpToken oathOtpToken) => await AddAsync(oathOtpToken);

    public async Task<OathOtpToken> GetOathOtpToken(int tokenId) => await GetByIdAsync(tokenId);

    /// <summary>
    /// TokenProduct is included so its navigation is loaded; the result is null when no token has
    /// that id.
    /// </summary>
    public async Task<OathOtpToken> GetOathOtpTokenWithTokenProduct(int tokenId) =>
        await _dbContext.Set<OathOtpToken>().Include(x => x.TokenProduct).FirstOrDefaultAsync(x => x.TokenId == tokenId);

    public async Task UpdateOathTokenTimeSkewOrCounter(int tokenId, int newTimeSkewOrCounterValue)
    {
        // GetByIdAsync returns a tracked entity, so saving after the assignment writes only the
        // changed column.
        var token = await GetOathOtpToken(tokenId);
        token.TimeSkewOrCounter = newTimeSkewOrCounterValue;
        await _dbContext.SaveChangesAsync();
    }

    public async Task UpdateOathToken(OathOtpTokenUpdateRequest oathOtpTokenUpdateRequest)
    {
        var token = await GetOathOtpToken(oathOtpTokenUpdateRequest.TokenId);
        // Secret, counter, store and asset number are copied from the request as given; the other
        // columns keep their values.
        token.Secret = oathOtpTokenUpdateRequest.Secret;
        token.TimeSkewOrCounter = oathOtpTokenUpdateRequest.TimeSkewOrCounter;
        token.TokenStoreId = oathOtpTokenUpdateRequest.TokenStoreId;
        token.AssetNumber = oathOtpTokenUpdateRequest.AssetNumber;
        await _dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// A token counts as free when none of its assignments is in this identity source, so a token
    /// assigned only in another source is still returned. Ordering by TokenId makes the pick
    /// repeatable. With 5 free tokens and desiredNumber 3, the three lowest ids are returned; fewer
    /// free tokens give a shorter list.
    /// </summary>
    public async Task<List<OathOtpToken>> GetUnassignedOathTokens(int orgId, List<int> tokenProductIds, int identitySourceId,
        int desiredNumber) =>
        await _dbContext.Set<OathOtpToken>()
            .Where(x => x.OrgId == orgId && tokenProductIds.Contains(x.TokenProductId) &&
                        !x.TokenAssignments.Any(a => a.IdentitySourceId == identitySourceId))
            .OrderBy(x => x.TokenId).Take(desiredNumber).ToListAsync();

    /// <summary>
    /// The specification runs on the Token set, together with its own paging. OfType then keeps
    /// only OATH tokens, and the Include after it loads TokenProduct of that derived type.
    /// </summary>
    public async Task<List<OathOtpToken>> GetOathOtpTokensByIdentitySouceIdAndUserUuid(int identitySourceId, string userUuid) =>
        await new EfRepository<Token>(_dbContext)
            .ApplySpecification(new TokenByAtLeastOneAssignmentWithIdentitySourceIdAndUserUuid(identitySourceId, userUuid))
            .OfType<OathOtpToken>().Include(x => x.TokenProduct).ToListAsync();
}

/// <summary>
/// Grid card tokens; a user's tokens come paired with the id of their assignment.
/// </summary>
public class GridCardTokenRepository(SecurityDbContext dbContext) : EfRepository<GridCardToken>(dbContext), IGridCardTokenRepository
{
    /// <summary>
    /// Each tuple holds the token and the TokenAssignmentId through which the user has it.
    /// </summary>
    public async Task<List<Tuple<GridCardToken, int>>> GetGridCardTokensByIdentitySouceIdAndUserUuid(int identitySourceId,
        string userUuid) =>
        await TokenAssignmentRepository.AssignedTokens<GridCardToken>(_dbContext, identitySourceId, userUuid);

    public async Task<GridCardToken> CreateGridCardToken(GridCardToken gridCardToken) => await AddAsync(gridCardToken);

    public async Task<GridCardToken> GetGridCardToken(int tokenId) => await GetByIdAsync(tokenId);

    public async Task UpdateGridCardToken(int tokenId, int tokenStoreId, string assetNumber, byte width, byte height,
        string secret)
    {
        var token = await GetGridCardToken(tokenId);
        token.TokenStoreId = tokenStoreId;
        token.AssetNumber = assetNumber;
        token.Width = width;
        token.Height = height;
        // The stored secret is the form that GridCardToken.SecretRows gives for this secret with
        // the new width and height.
        token.Secret = GridCardToken.SecretRows(secret, width, height);
        await _dbContext.SaveChangesAsync();
    }
}

/// <summary>
/// RFID tokens; a user's tokens come paired with the id of their assignment.
/// </summary>
public class RfidTokenRepository(SecurityDbContext dbContext) : EfRepository<RfidToken>(dbContext), IRfidTokenRepository
{
    public async Task<List<Tuple<RfidToken, int>>> GetRfidTokensByIdentitySouceIdAndUserUuid(int identitySourceId, string userUuid) =>
        await TokenAssignmentRepository.AssignedTokens<RfidToken>(_dbContext, identitySourceId, userUuid);

    public async Task<RfidToken> CreateRfidToken(RfidToken rfidToken) => await AddAsync(rfidToken);

    public async Task<RfidToken> GetRfidToken(int tokenId) => await GetByIdAsync(tokenId);

    public async Task UpdateRfidToken(RfidTokenUpdateRequest rfidTokenUpdateRequest)
    {
        var token = await GetRfidToken(rfidTokenUpdateRequest.TokenId);
        // The request's Secret is stored as the token's Uid.
        token.Uid = rfidTokenUpdateRequest.Secret;
        token.TokenStoreId = rfidTokenUpdateRequest.TokenStoreId;
        token.AssetNumber = rfidTokenUpdateRequest.AssetNumber;
        await _dbContext.SaveChangesAsync();
    }
}

/// <summary>
/// Device fingerprint tokens; a user's token comes paired with the id of its assignment.
/// </summary>
public class DeviceFingerprintTokenRepository(SecurityDbContext dbContext) : EfRepository<DeviceFingerprintToken>(dbContext),
    IDeviceFingerprintTokenRepository
{
    public async Task<DeviceFingerprintToken> CreateDeviceFingerprintToken(DeviceFingerprintToken deviceFingerprintToken) =>
        await AddAsync(deviceFingerprintToken);

    /// <summary>
    /// The serial number filter runs in the database; the result is null when no assigned token has
    /// that serial number, and the first match when several do.
    /// </summary>
    public async Task<Tuple<DeviceFingerprintToken, int>> GetDeviceFingerprintTokenByIdentitySouceIdAndUserUuidAndSerialNumber(
        int identitySourceId, string userUuid, string serialNumber) =>
        (await TokenAssignmentRepository.AssignedTokens<DeviceFingerprintToken>(_dbContext, identitySourceId, userUuid,
            x => x.Token.SerialNumber == serialNumber)).FirstOrDefault();
}

/// <summary>
/// UserToken links.
/// </summary>
public class UserTokenRepository(SecurityDbContext dbContext) : EfRepository<UserToken>(dbContext), IUserTokenRepository
{
    public Task<UserToken> GetUserTokenWithUserAndUserIdentities(int userId, int tokenId) => throw new NotImplementedException();
}

public class IdentitySourceGroupMemberRepository(SecurityDbContext dbContext) : IIdentitySourceGroupMemberRepository
{
    /// <summary>
    /// A single DELETE covers the rows matching both the subscription and the UUID; none matching
    /// is not an error.
    /// </summary>
    public async Task DeleteIdentitySourceGroupMember(int GroupMembershipUpdateSubscriptionId, string UserUuid) =>
        await dbContext.Set<IdentitySourceGroupMember>()
            .Where(x => x.GroupMembershipUpdateSubscriptionId == GroupMembershipUpdateSubscriptionId && x.UserUuid == UserUuid)
            .ExecuteDeleteAsync();

    public async Task<List<string>> GetGroupMembers(int groupMembershipUpdateSubscriptionId) =>
        await dbContext.Set<IdentitySourceGroupMember>()
            .Where(x => x.GroupMembershipUpdateSubscriptionId == groupMembershipUpdateSubscriptionId)
            .Select(x => x.UserUuid).ToListAsync();
}

/// <summary>
/// Users by the identity through which they came from an identity source.
/// </summary>
public class UserRepository(SecurityDbContext dbContext) : IUserRepository
{
    /// <summary>
    /// Users with any identity that matches the source and identifier are loaded and removed
    /// through SaveChanges. Their deletion therefore follows the model's delete rules, such as the
    /// cascade to UserLogin, rather than a direct DELETE.
    /// </summary>
    public async Task DeleteUserByIdentitySourceIdenfier(int identitySourceId, string identitySourceIdentifier)
    {
        var users = await dbContext.Set<User>()
            .Where(x => x.UserIdentities.Any(i => i.IdentitySourceId == identitySourceId && i.IdentityUUID == identitySourceIdentifier))
            .ToListAsync();
        dbContext.RemoveRange(users);
        await dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// No Distinct is applied here, unlike GetAllUuidsForIdentitySource, so repeated UUIDs come
    /// back repeated.
    /// </summary>
    public async Task<List<string>> GetAllUsersUuidByIdentitySourceId(int identitySourceId) =>
        await dbContext.Set<UserIdentity>().Where(x => x.IdentitySourceId == identitySourceId)
            .Select(x => x.IdentityUUID).ToListAsync();
}

/// <summary>
/// Token assignments scoped to an identity source.
/// </summary>
public class TokenAssignmentRepository(SecurityDbContext dbContext) : ITokenAssignmentRepository
{
    /// <summary>
    /// An assignment is deleted only when the identity source, the product type and the alternative
    /// process flag all match.
    /// </summary>
    public async Task DeleteIdentitySourceTokenAssignments(int identitySourceId, TokenProductType tokenProductType, bool alternativeAssignmentProcess) =>
        await dbContext.Set<TokenAssignment>()
            .Where(x => x.IdentitySourceId == identitySourceId && x.TokenProductType == tokenProductType &&
                        x.AlternativeAssignmentProcess == alternativeAssignmentProcess)
            .ExecuteDeleteAsync();

    public Task<int> DeleteIdentitySourceTokenAssignmentByUserUuid(int identitySourceId, string userUuid) => throw new NotImplementedException();

    /// <summary>
    /// Distinct lists a user with several assignments once.
    /// </summary>
    public async Task<List<string>> GetAllUuidsForIdentitySource(int identitySourceId) =>
        await dbContext.Set<TokenAssignment>().Where(x => x.IdentitySourceId == identitySourceId)
            .Select(x => x.IdentitySourceUserUuid).Distinct().ToListAsync();

    /// <summary>
    /// The user's tokens of type T in the identity source, each paired with its assignment id;
    /// filter, if given, further narrows the assignments.
    /// </summary>
    internal static async Task<List<Tuple<T, int>>> AssignedTokens<T>(SecurityDbContext dbContext, int identitySourceId,
        string userUuid, Expression<Func<TokenAssignment, bool>> filter = null) where T : Token
    {
        // x.Token is read after the query runs, so it must be loaded by the specification's
        // includes. The type test is translated by EF against the token hierarchy.
        var query = new EfRepository<TokenAssignment>(dbContext)
            .ApplySpecification(new TokenAssignmentByIdentitySourceIdAndUserUuidWithTokenSpecification(identitySourceId, userUuid))
            .Where(x => x.Token is T);
        // filter applies to the assignment, for example x => x.Token.SerialNumber == serialNumber.
        if (filter != null)
        {
            query = query.Where(filter);
        }
        // The pairs are built in memory after ToListAsync. The cast holds because the Where above
        // kept only tokens of type T.
        return (await query.ToListAsync()).Select(x => Tuple.Create((T)x.Token, x.TokenAssignmentId)).ToList();
    }
}

/// <summary>
/// Bulk removal of an organisation's old activity log entries.
/// </summary>
public class ActivityLogRepository(SecurityDbContext dbContext) : IActivityLogRepository
{
    /// <summary>
    /// The comparison is strict, so entries stamped exactly at dateTime are kept.
    /// </summary>
    public async Task DeleteActivityLogsByOrgIdBeforeDate(int orgId, DateTime dateTime) =>
        await dbContext.Set<ActivityLog>().Where(x => x.OrgId == orgId && x.DateTime < dateTime).ExecuteDeleteAsync();
}
