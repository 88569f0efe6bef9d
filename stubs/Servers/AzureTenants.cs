// Stand-in for Microsoft Entra ID (Azure AD) itself: one in-memory tenant per identity source id,
// shared by the five Azure stand-ins (AzureADService, AzureADTokenService, AzureAdV2TokenService,
// AzureUserAuthenticationMethodsService, AzureAuthenticationService), so that what one call writes
// the next one reads. Tests fill a tenant through For(identitySourceId): its users, groups with
// their members, user attributes, hardware OATH tokens, FIDO2 and software OATH methods, and the
// answers users give to pushes and calls; and read back subscriptions and the codes sent to phones.
using ApplicationCore.Entities;
using ApplicationCore.Entities.AzureAuthenticationMethods;
using ApplicationCore.Exceptions;

namespace Stubs;

public class AzureTenants
{
    private readonly Dictionary<int, Tenant> _tenants = new();

    /// <summary>
    /// The tenant of the identity source; an empty one the first time it is asked for.
    /// </summary>
    public Tenant For(int identitySourceId)
    {
        lock (_tenants)
        {
            if (!_tenants.TryGetValue(identitySourceId, out var tenant))
            {
                tenant = new Tenant();
                _tenants[identitySourceId] = tenant;
            }

            return tenant;
        }
    }

    internal Tenant For(IdentitySource identitySource) => For(identitySource.IdentitySourceId);

    public class Tenant
    {
        /// <summary>
        /// Users as stored; the services hand out copies bound to the identity source. Tests may
        /// create them with <c>new AzureAdUser(null)</c>.
        /// </summary>
        public List<AzureAdUser> Users { get; } = new();

        public List<AzureAdGroup> Groups { get; } = new();

        /// <summary>
        /// Member ids by group id: user ids, or ids of nested groups.
        /// </summary>
        public Dictionary<string, List<string>> GroupMembers { get; } = new();

        /// <summary>
        /// Attributes that AzureAdUser has no property for, by user id, then by name:
        /// "onPremisesSamAccountName", "seedDeliveryEmail", "Office" and "AlternativeMobile"
        /// (phone numbers), and "defaultSignInMethod" (written by SetUserDefaultSignInMethod).
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> UserAttributes { get; } = new();

        /// <summary>
        /// Hardware OATH tokens of the tenant, assigned to a user or not.
        /// </summary>
        public List<HardwareToken> Tokens { get; } = new();

        /// <summary>
        /// FIDO2 security key methods by user id.
        /// </summary>
        public Dictionary<string, List<AzureFido2AuthenticationMethod>> Fido2Methods { get; } = new();

        /// <summary>
        /// Software OATH token methods by user id.
        /// </summary>
        public Dictionary<string, List<AzureSoftwareOathAuthenticationMethod>> SoftwareOathMethods { get; } = new();

        /// <summary>
        /// Change-notification subscriptions created through the directory service.
        /// </summary>
        public List<Subscription> Subscriptions { get; } = new();

        /// <summary>
        /// The answer each user (by UPN) gives to a push notification or a phone call: true
        /// approves, false denies, no entry means the user does not answer.
        /// </summary>
        public Dictionary<string, bool> Answers { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Pushes, SMS and voice calls sent to users, by session id. Code is the one-time code
        /// sent, or the number to match of a push.
        /// </summary>
        public Dictionary<string, PhoneSession> PhoneSessions { get; } = new();

        /// <summary>
        /// FIDO2 registration challenges handed out and not yet used, by user id.
        /// </summary>
        public Dictionary<string, string> FidoChallenges { get; } = new();

        /// <summary>
        /// Finds a user by object id or by UPN (ignoring case), as Graph's /users/{id} does.
        /// </summary>
        public AzureAdUser FindUser(string idOrUpn) =>
            idOrUpn == null
                ? null
                : Users.FirstOrDefault(u => u.Id == idOrUpn) ?? FindUserByUpn(idOrUpn);

        /// <summary>
        /// Finds a user by UPN, ignoring case.
        /// </summary>
        public AzureAdUser FindUserByUpn(string upn) =>
            Users.FirstOrDefault(u => string.Equals(u.Upn, upn, StringComparison.OrdinalIgnoreCase));

        public string Attribute(string userId, string name) =>
            UserAttributes.TryGetValue(userId, out var attributes) && attributes.TryGetValue(name, out var value)
                ? value
                : null;

        /// <summary>
        /// The user's entry of one of the dictionaries by user id; an empty one is added the
        /// first time.
        /// </summary>
        internal static T EntryOf<T>(Dictionary<string, T> byUserId, AzureAdUser user) where T : new()
        {
            if (!byUserId.TryGetValue(user.Id, out var entry))
            {
                entry = new T();
                byUserId[user.Id] = entry;
            }

            return entry;
        }

        internal AzureAdUser RequireUser(string idOrUpn) =>
            FindUser(idOrUpn) ?? throw new AzureException("Request_ResourceNotFound",
                $"Resource '{idOrUpn}' does not exist or one of its queried reference-property objects are not present.");

        /// <summary>
        /// Ids of the groups the member belongs to, directly or through nested groups.
        /// </summary>
        internal HashSet<string> GroupIdsOf(string memberId)
        {
            var found = new HashSet<string>();
            var toVisit = new Queue<string>([memberId]);
            while (toVisit.Count > 0)
            {
                var id = toVisit.Dequeue();
                foreach (var group in GroupMembers.Where(g => g.Value.Contains(id) && found.Add(g.Key)))
                {
                    toVisit.Enqueue(group.Key);
                }
            }

            return found;
        }

        internal List<HardwareToken> TokensOf(AzureAdUser user) => Tokens.Where(t => t.UserId == user.Id).ToList();

        /// <summary>
        /// Uploads the token when the tenant lacks it and assigns it to the user. Returns the
        /// error, or null.
        /// </summary>
        internal string AssignToken(AzureAdUser user, OathOtpToken oathOtpToken, int? timeSkew)
        {
            if (oathOtpToken == null)
            {
                return "Token not found";
            }

            var token = Tokens.FirstOrDefault(t => t.SerialNumber == oathOtpToken.SerialNumber);
            if (token == null)
            {
                token = new HardwareToken
                {
                    Id = Guid.NewGuid().ToString(),
                    SerialNumber = oathOtpToken.SerialNumber,
                    Secret = oathOtpToken.Secret,
                    Manufacturer = oathOtpToken.TokenProduct?.ManufacturerName,
                    Model = oathOtpToken.TokenProduct?.ModelName,
                    TimeInterval = (oathOtpToken.TokenProduct as OathOtpTokenProduct)?.TimeInterval ?? 30
                };
                Tokens.Add(token);
            }

            if (token.UserId != null && token.UserId != user.Id)
            {
                return $"Token {token.SerialNumber} is already assigned to another user";
            }

            token.UserId = user.Id;
            token.TimeSkew = timeSkew ?? token.TimeSkew;
            return null;
        }

        /// <summary>
        /// Enables the user's token; a secret that differs from the uploaded one fails, as its
        /// codes would. Returns the error, or null.
        /// </summary>
        internal string ActivateToken(AzureAdUser user, string serialNumber, byte[] secret, int? timeSkew)
        {
            var token = Tokens.FirstOrDefault(t => t.SerialNumber == serialNumber && t.UserId == user.Id);
            if (token == null)
            {
                return $"Token {serialNumber} is not assigned to user {user.Upn}";
            }

            if (token.Secret != null && secret != null && !token.Secret.SequenceEqual(secret))
            {
                return $"The verification code is not valid for token {serialNumber}";
            }

            token.Enabled = true;
            token.TimeSkew = timeSkew ?? token.TimeSkew;
            return null;
        }

        /// <summary>
        /// Takes the token from the user; false when the user does not hold it.
        /// </summary>
        internal bool UnassignToken(AzureAdUser user, string serialNumber)
        {
            var token = Tokens.FirstOrDefault(t => t.SerialNumber == serialNumber && t.UserId == user.Id);
            if (token == null)
            {
                return false;
            }

            token.UserId = null;
            token.Enabled = false;
            return true;
        }

        internal AzureDownloadToken ToDownloadToken(HardwareToken token)
        {
            var user = FindUser(token.UserId);
            return new AzureDownloadToken
            {
                DisplayName = user?.DisplayName, Enabled = token.Enabled, Upn = user?.Upn,
                SerialNumber = token.SerialNumber, Model = token.Model, Manufacturer = token.Manufacturer,
                TimeInterval = token.TimeInterval, UserUuid = token.UserId
            };
        }
    }

    public class HardwareToken
    {
        public string Id { get; set; }
        public string SerialNumber { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public int TimeInterval { get; set; } = 30;
        public byte[] Secret { get; set; }

        /// <summary>
        /// Id of the user holding the token; null when unassigned.
        /// </summary>
        public string UserId { get; set; }

        public bool Enabled { get; set; }

        /// <summary>
        /// Clock drift in time steps, set on assignment, activation or resync.
        /// </summary>
        public int TimeSkew { get; set; }
    }

    public class Subscription
    {
        public string Id { get; set; }
        public string ClientState { get; set; }

        /// <summary>
        /// "users", or "groups/{id}/members" for a group's membership.
        /// </summary>
        public string Resource { get; set; }

        public string NotificationUrl { get; set; }
        public DateTime ExpirationDateTime { get; set; }
    }

    public class PhoneSession
    {
        public string Upn { get; set; }

        /// <summary>
        /// "Push", "Sms" or "Voice".
        /// </summary>
        public string Channel { get; set; }

        public string PhoneNumber { get; set; }
        public string Code { get; set; }
    }
}
