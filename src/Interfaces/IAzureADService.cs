/*
 * Declares directory operations against Azure AD: looking up users by upn, email, id or
 * on-premises SAM account name, paging users, groups and administrative units with skip tokens,
 * and checking group membership. It also covers change-notification subscriptions, delta queries,
 * FIDO token assignment and sign-in checks, temporary access pass policy, and licence checks.
 * Every member except two takes an AzureAdIdentitySource first. Those two take a tenant id with
 * either explicit application credentials or an AzureMultitenantType.
 */
using ApplicationCore.Entities;
using ApplicationCore.Entities.AzureAuthenticationMethods;
using ApplicationCore.Entities.Fido;
using ApplicationCore.Enums;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ApplicationCore.Interfaces;

public interface IAzureADService
{
    /// <summary>
    /// Lists users a page at a time using skipToken. Unlike GetAzureADUsers, it takes no filters.
    /// </summary>
    Task<AzureAdPaginatedList<AzureAdUser>> GetAllAzureADUsers(AzureAdIdentitySource azureAdIdentitySource, string skipToken);

    Task<AzureAdUser> GetUserFromAzureAD(AzureAdIdentitySource azureAdIdentitySource, string upn);

    Task<AzureAdUser> GetUserFromAzureADByEmail(AzureAdIdentitySource azureAdIdentitySource, string email);

    Task<AzureAdUser> GetUserFromAzureById(AzureAdIdentitySource azureAdIdentitySource, string id);

    /// <summary>
    /// Batch lookup for a list of upns, returning a dictionary of AzureAdUser keyed by string
    /// rather than making one call per user.
    /// </summary>
    Task<Dictionary<string, AzureAdUser>> GetUsersFromAzureAD(AzureAdIdentitySource azureAdIdentitySource, List<string> upns);
    /// <summary>
    /// Adds search text, domain, company name, group id and administrative unit id to the skip
    /// token, each as a separate string parameter.
    /// </summary>
    Task<AzureAdPaginatedList<AzureAdUser>> GetAzureADUsers(AzureAdIdentitySource azureAdIdentitySource, string skipToken, string searchValue, string domainValue, string companyNameValue, string groupId, string administrativeUnitId);

    /// <summary>
    /// Both skipToken and name default to null, so callers may omit them.
    /// </summary>
    Task<AzureAdPaginatedList<AzureAdAdministrativeUnit>> GetAdministrativeUnits(AzureAdIdentitySource azureAdIdentitySource, string skipToken = null, string name = null);
    /// <summary>
    /// Besides paging and a name, the listing can be narrowed to a list of group ids. All three
    /// default to null.
    /// </summary>
    Task<AzureAdPaginatedList<AzureAdGroup>> GetGroups(AzureAdIdentitySource azureAdIdentitySource, string skipToken = null, string name = null, List<string> groupIds = null);

    Task<List<string>> CheckAzureUserGroupMembership(AzureAdIdentitySource azureAdIdentitySource, string azureUserId, List<string> groupIdsToCheck);

    Task<AzureAdGroup> GetGroup(AzureAdIdentitySource azureAdIdentitySource, string groupObjectId);

    Task<List<AzureDomain>> GetDomains(AzureAdIdentitySource azureAdIdentitySource);

    /// <summary>
    /// lastSignInCreatedDateSeen is nullable, so the check can be made with no earlier sign-in
    /// date, while dateTokenAssigned is always required.
    /// </summary>
    Task<FidoLoginCheckResult> HasUserLoggedInWithFidoToken(AzureAdIdentitySource azureAdIdentitySource, string userId, string fidoTokenDisplayName, DateTime dateTokenAssigned, DateTime? lastSignInCreatedDateSeen);

    /// <summary>
    /// Batch form of the FIDO sign-in check. It returns no value, so no per-request outcome comes
    /// back through its return.
    /// </summary>
    Task BatchFidoSignInCheck(AzureAdIdentitySource azureAdIdentitySource, List<AzureUserFidoLoginCheckRequest> requests);

    Task<bool> IsUserMemberOfGroup(AzureAdIdentitySource azureAdIdentitySource, string upn, string groupId);

    Task<List<string>> GetTransitiveGroupMembers(AzureAdIdentitySource azureAdIdentitySource, string groupId);

    Task<bool> DoesTenantHaveP1orP2License(AzureAdIdentitySource azureAdIdentitySource);

    Task<AzureTemporaryAccessPassPolicy> GetTemporaryAccessPassPolicy(AzureAdIdentitySource azureAdIdentitySource);

    Task UpdateTemporaryAccessPassPolicy(AzureAdIdentitySource azureAdIdentitySource, AzureTemporaryAccessPassPolicy azureTemporaryAccessPassPolicy);

    /// <summary>
    /// Overload of the licence check for callers holding a cloud type, tenant id and application
    /// credentials instead of an identity source.
    /// </summary>
    Task<bool> DoesTenantHaveP1orP2License(EntraCloudType entraCloudType, string tenantId, string applicationId, string applicationSecret);

    /// <summary>
    /// This takes upns and GetUpnByUuidMap takes uuids; both return a string-to-string dictionary.
    /// </summary>
    Task<Dictionary<string, string>> GetUuidByUpnMapByUpns(AzureAdIdentitySource azureAdIdentitySource, List<string> upns);

    Task<Dictionary<string, string>> GetUpnByUuidMap(AzureAdIdentitySource azureAdIdentitySource, List<string> uuids);

    /// <summary>
    /// Licence check keyed only by tenant id and AzureMultitenantType, with no identity source or
    /// explicit credentials.
    /// </summary>
    Task<bool> DoesTenantUsingMultitenantRegistrationHaveP1orP2License(string tenantId, AzureMultitenantType azureMultitenantType);

    /// <summary>
    /// Takes a deltaLink string together with the numeric group-membership subscription id, whereas
    /// the next method takes only a group object id.
    /// </summary>
    Task<AzureAdGetIdentitySourceGroupMembershipChangesResult> GetIdentitySourceGroupMembershipChanges(AzureAdIdentitySource azureAdIdentitySource, int groupMembershipUpdateSubscriptionId, string deltaLink);


    Task<GetIdentitySourceGroupMembershipWithDeltaResult> GetIdentitySourceGroupMembershipWithDelta(AzureAdIdentitySource azureAdIdentitySource, string groupObjectId);

    Task<Dictionary<string, AzureAdUserGrV>> GetAzureAdUserGrVByUuid(AzureAdIdentitySource azureAdIdentitySource, List<string> uuids);

    Task<List<string>> GetGroupMembers(AzureAdIdentitySource azureAdIdentitySource, string groupObjectId);

    /// <summary>
    /// Both subscription creators take a serverUrl and return an AzureAdSubscription.
    /// RenewSubscription and DeleteSubscription act on a subscription by its string id.
    /// </summary>
    Task<AzureAdSubscription> CreateGroupMemberChangeSubscription(AzureAdIdentitySource azureAdIdentitySource, string serverUrl, string groupObjectId);

    Task DeleteSubscription(AzureAdIdentitySource azureAdIdentitySource, string subscriptionId);

    Task<List<string>> GetUuidsForAllUsers(AzureAdIdentitySource azureAdIdentitySource);

    Task<AzureAdSubscription> CreateUserSubscription(AzureAdIdentitySource azureAdIdentitySource, string serverUrl);

    Task RenewSubscription(AzureAdIdentitySource azureAdIdentitySource, string subscriptionId);

    Task<EntraCreationOptions> GetUserFidoCreationOptions(AzureAdIdentitySource azureAdIdentitySource, string userId);

    /// <summary>
    /// Takes the authenticator data as CBOR bytes, a signature, and certificates as an array of
    /// byte arrays with one entry per certificate, together with the challenge and a display name.
    /// </summary>
    Task<string> AssignFidoToken(AzureAdIdentitySource azureAdIdentitySource, string upn, byte[] authDataCborBytes, byte[] signature, byte[][] arrayOfCertificateBytes, string challenge, string displayName);

    /// <summary>
    /// Pairs each TokenAssignment checked with a bool in a Tuple.
    /// </summary>
    Task<List<Tuple<TokenAssignment, bool>>> FidoTokenAssignmentCheck(AzureAdIdentitySource azureAdIdentitySource, List<TokenAssignment> fidoTokenAssignmentsToCheck);

    Task<string> GetUserUuidByUpn(AzureAdIdentitySource azureAdIdentitySource, string upn);

    /// <summary>
    /// Unlike CheckAzureUserGroupMembership, which takes a user id and returns a list of strings,
    /// this takes a upn and returns a string-to-bool map.
    /// </summary>
    Task<Dictionary<string, bool>> CheckUserGroupMemberships(AzureAdIdentitySource azureAdIdentitySource, string upn, List<string> groupIdsToCheck);
    /// <summary>
    /// V2 variant of GetUserFromAzureById, with the same parameters and return type.
    /// </summary>
    Task<AzureAdUser> GetUserFromAzureByIdV2(AzureAdIdentitySource azureAdIdentitySource, string id);
    Task<AzureAdUser> GetUserFromAzureADByOnPremisesSamAccountName(AzureAdIdentitySource azureAdIdentitySource, string onPremisesSamAccountName);
    /// <summary>
    /// This and the next method both return an AuthenticationUser for a list of
    /// ServiceProviderAttribute. They differ only in finding the user by upn or by on-premises SAM
    /// account name.
    /// </summary>
    Task<AuthenticationUser> GetAuthenticationUser(AzureAdIdentitySource azureAdIdentitySource, string upn, List<ServiceProviderAttribute> serviceProviderAttributes);
    Task<AuthenticationUser> GetAuthenticationUserByOnPremisesSamAccountName(AzureAdIdentitySource azureAdIdentitySource, string onPremisesSamAccountName, List<ServiceProviderAttribute> serviceProviderAttributes);
}
