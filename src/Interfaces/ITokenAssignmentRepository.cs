using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Interfaces;

/// <summary>
/// Data access for token assignments that are scoped to an identity source.
/// </summary>
public interface ITokenAssignmentRepository
{
    /// <summary>
    /// Deletes all token assignments for a given identity source. You can filter by token product type to only delete
    /// token assignments for a certain token product type.
    /// </summary>
    /// <param name="identitySourceId">The identity source to delete token assignments based off.</param>
    /// <param name="tokenProductType">The token product type to filter token assignments by.</param>
    /// <param name="alternativeAssignmentProcess">Need to only get tokens for an identity source where user token records are
    /// separate to the identity source upate - needed for deletion if token assignment for a given identity source is set to null in the update.</param>
    /// <returns></returns>
    Task DeleteIdentitySourceTokenAssignments(int identitySourceId, TokenProductType tokenProductType, bool alternativeAssignmentProcess);
    /// <summary>
    /// Returns a count, which will be zero when the user had no assignments in that identity
    /// source.
    /// </summary>
    Task<int> DeleteIdentitySourceTokenAssignmentByUserUuid(int identitySourceId, string userUuid);
    /// <summary>
    /// Lists the uuids of users that have assignments in the identity source.
    /// </summary>
    Task<List<string>> GetAllUuidsForIdentitySource(int identitySourceId);
}
