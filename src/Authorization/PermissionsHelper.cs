using ApplicationCore.Authorization.ObjectOperations;
using ApplicationCore.Entities;
using ApplicationCore.Interfaces;
using System.ComponentModel;
using System.Reflection;

namespace ApplicationCore.Authorization
{
    /// <summary>
    /// Builds and parses comma separated permission strings of the form
    /// org/scope/objectId/operation/objectType, and checks claim values against them by prefix and
    /// suffix matching.
    /// </summary>
    public static class PermissionsHelper
    {
        public static string GetPermissionString(IEnumerable<Permission> permissions)
        {
            string permissionString = "";
            int i = 0;
            foreach (var permission in permissions)
            {
                // A null scope gives a null string here, so the ScopeType and ScopeId fields are
                // used instead.
                string scopeString = GetScopeStringFromPermissionScope(permission.Scope);

                if (scopeString == null)
                {
                    scopeString = $"{permission.ScopeType}~{permission.ScopeId}";
                }

                permissionString +=
                    (i == 0 ? "" : ",") + permission.OrgId + "/" + scopeString + "/" + 
                    permission.ObjectId + "/" + permission.ObjectOperation + "/" + permission.ObjectType;
                i++;
            }
            return permissionString;
        }

        // The permission string primarily consists of the org id, the scope (system or token store), the object (the resource) and 
        // the operations allowed on that resource.
        // Example: 0/TKS~0/0/RD/TOK - read operation on all tokens.
        // 1/*~0/0/*/* - all operations on all objects in organisation 1
        public static bool CanUserOperateSettings(string claimValue, int requestOrgId, string resourceOperation)
        {
            // The org test keeps its trailing slash so that org 1 does not match a claim for org
            // 12. The operation and type are matched only as a suffix, so any scope passes.
            return claimValue.Split(',')
                .Any(x => x.StartsWith(requestOrgId.ToString() + "/")
                        && (x.EndsWith(resourceOperation + "/SET") || x.EndsWith("*/*") || x.EndsWith("*/SET")));
        }

        public static bool CanUserOperateUserResource(string claimValue, int requestOrgId, string resourceOperation)
        {
            // Only three scope prefixes qualify: identity source -1, identity source 0, or system.
            // A claim scoped to one specific identity source never grants user operations here.
            return claimValue.Split(',')
                .Any(x => (x.StartsWith($"{requestOrgId}/{ScopeTypes.IdentitySource}~-1") || x.StartsWith($"{requestOrgId}/{ScopeTypes.System}~0") || x.StartsWith($"{requestOrgId}/{ScopeTypes.IdentitySource}~0"))
                        && (x.EndsWith("/*/*") || x.EndsWith("/*/USR") || x.EndsWith("/" + resourceOperation + "/USR")));
        }

        /// <summary>
        /// A "potential" check: it answers whether some claim could allow the operation, before the
        /// specific object is known. A scopeString without "~" throws on temp[1].
        /// </summary>
        public static bool CanUserPotentiallyOperateResource(string claimValue, int requestOrgId, string objectType, string resourceOperation, string scopeString = null)
        {
            string[] claims = claimValue.Split(',');
            string scopeType = ScopeTypes.System;  // If the CRUD operation is requested without a scope then operating at System level is implied.
            string scopeId = "0";                  // If the CRUD operation is requested without an object, then operating on all objects is implied.

            if (scopeString != null)
            {
                var temp = scopeString.Split("~");
                scopeType = temp[0];
                scopeId = temp[1];
            }

            // A claim qualifies at system scope, at the exact scope, or at the wildcard id 0 of
            // the same scope type.
            return claims
                .Any(x => (x.StartsWith($"{requestOrgId}/{ScopeTypes.System}~0") || StartsWithWholeScope(x, $"{requestOrgId}/{scopeType}~{scopeId}") || x.StartsWith($"{requestOrgId}/{scopeType}~0"))
                        && (x.EndsWith("/*/*") || x.EndsWith("/*/" + objectType) || x.EndsWith("/" + resourceOperation + "/" + objectType)));
        }

        // True when the claim starts with the prefix and the scope id does not continue with more digits.
        private static bool StartsWithWholeScope(string claim, string prefix)
        {
            return claim.StartsWith(prefix)
                && (claim.Length == prefix.Length || !char.IsDigit(claim[prefix.Length]));
        }

        /// <summary>
        /// Scope is read only from the first ':' component of the claim, so it must be the system
        /// scope. Any malformed claim with fewer than five parts or non-numeric ids throws.
        /// </summary>
        public static bool CanUserCreateTopLevelResourceOrInstallLicense(string claimValue, int requestOrgId, string objectType)
        {
            bool allowed = false;
            if (!string.IsNullOrWhiteSpace(claimValue))
            {
                foreach (var claim in claimValue.Split(','))
                {
                    var elements = claim.Split('/');

                    // 0/TKS~0/0/RD/TOK - read operation on all tokens.
                    // 1/*~0/0/*/* - all operations on all objects in organisation 1
                    int orgId = int.Parse(elements[0]);                  
                    var org = elements[1].Split(':');
                    string optype = elements[4];
                    int objectId = int.Parse(elements[2]);
                    string resourceOperation = elements[3];

                    if (orgId == requestOrgId)
                    {
                        // org[0] is the whole "type~id" text.
                        if (org[0] == ScopeTypes.System || org[0] == "*~0")
                        {
                            if (optype == "*" || optype == objectType)
                            {
                                // Create, all operations, or license install grants this; the
                                // install code is compared whatever the object type.
                                if (resourceOperation == "CR" || 
                                    resourceOperation == "*" ||
                                    resourceOperation == LicenseOperations.Install)
                                {
                                    allowed = true;
                                    // The first matching claim is enough, so the remaining claims
                                    // are not parsed.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return allowed;
        }

        // Given the permissions of a user (claimValue) can the user do the specified operation on the described resource?
        // Check the users permissions to see if any fit; i.e. Does the user have a permission string that ends with the resource type "token"
        // or "all" and starts with the organisation and ends with the operation or perform all operations on the resource. Then 
        // da a detailed check on the attributes of the resource to see if the user is allowed (taking into account global objects).
        // If the permission has all operation and starts with the organisation and the level is "all" then the user can access the resource.
        public static async Task<bool> CanUserOperateResource(string claimValue, IObjectAuthPropertyCheck objectToCheck, string resourceOperation)
        {
            // An empty or blank claim value always denies without asking the object.
            if (!string.IsNullOrWhiteSpace(claimValue))
            {
                var claims = claimValue.Split(',');
                var objectOrgId = objectToCheck.GetAuthObjectOrgId();  // Check the has org level permission:            
                var objectType = objectToCheck.GetAuthObjectType();
                var objectId = objectToCheck.GetAuthObjectId();

                // Object id 0 in a claim stands for all objects of that type. Each survivor's
                // scope is handed to the object, which makes the final decision on scope.
                var applicablePermissionScopeStrings = claims.Where(x => x.StartsWith(objectOrgId + "/")
                                                    && (x.EndsWith("/0/*/*") || x.EndsWith("/0/*/" + objectType) || x.EndsWith("/" + objectId + "/*/" + objectType) ||
                                                        x.EndsWith("/0/" + resourceOperation + "/" + objectType) || x.EndsWith($"/{objectId}/{resourceOperation}/{objectType}")));
                return await objectToCheck.IsObjectWithinPermissionScope(applicablePermissionScopeStrings.Select(x => GetPermissionScopeFromPermissionString(x)).ToList());
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Takes the second slash field and splits it on ':' into type~id pairs, e.g. "IDS~2:GRP~5"
        /// gives two components. Each pair must contain '~' or indexing throws.
        /// </summary>
        public static PermissionScope GetPermissionScopeFromPermissionString(string permissionString)
        {
            var parts = permissionString.Split('/');
            var scopeComponents = parts[1].Split(':');

            List<ScopeComponent> scopeComps = new List<ScopeComponent>();
            foreach (var scopeComponent in scopeComponents)
            {
                var x = scopeComponent.Split("~");
                scopeComps.Add(new ScopeComponent { ObjectType = x[0], ObjectId = x[1] });
            }
            return new PermissionScope() { ScopeComponents = scopeComps };
        }

        /// <summary>
        /// Inverse of GetPermissionScopeFromScopeString; a scope with no components yields an empty
        /// string, not null.
        /// </summary>
        public static string GetScopeStringFromPermissionScope(PermissionScope permissionScope)
        {
            if (permissionScope == null) { return null;  }

            string scopeString = "";
            foreach (var scopeComponent in permissionScope.ScopeComponents)
            {
                scopeString += scopeComponent.ObjectType + "~" + scopeComponent.ObjectId + ":";
            }
            // Remove trailing colon:
            scopeString = scopeString.TrimEnd(':');
            return scopeString;
        }

        public static PermissionScope GetPermissionScopeFromScopeString(string scopeString)
        {
            // Null passes through as null, so callers can fall back to ScopeType/ScopeId.
            if (scopeString == null) { return null; }

            var permissionScope = new PermissionScope();
            permissionScope.ScopeComponents = new List<ScopeComponent>();
            var parts = scopeString.Split(":");
            foreach (var part in parts)
            {
                var x = part.Split("~");
                permissionScope.ScopeComponents.Add(new ScopeComponent { ObjectType = x[0], ObjectId = x[1] });
            }
            return permissionScope;
        }

        // Returns a list of the NonAdGroupIds that the user has permission to list users in.
        public static List<string> GetGroupIdsForIdsUserRead(string claimValue, int requestOrgId, int identitySourceId)
        {
            var synchronisableObjects = new List<string>();
            if (!string.IsNullOrWhiteSpace(claimValue))
            {
                // Only claims whose scope is an identity source followed by a group component
                // match. The group id is read from the second ':' component.
                var ss = claimValue.Split(',')
                                   .Where(x => x.EndsWith("RD/USR") && x.StartsWith($"{requestOrgId}/{ScopeTypes.IdentitySource}~{identitySourceId}:GRP~"))
                                   .Select(x => x.Split("/")[1].Split(":")[1].Split("~")[1]);

                synchronisableObjects.AddRange(ss.Where(x => x != "0"));    // Zero is the wildcard - allow all groups.
            }
            return synchronisableObjects;
        }

        public static List<int> GetTokenStoreIdsForTksTokenRead(string claimValue, int requestOrgId)
        {
            var tokenStoreIds = new List<int>();
            if (!string.IsNullOrWhiteSpace(claimValue))
            {
                // The token store id is taken from the scope field, e.g. "2/TKS~7/0/RD/TOK" gives
                // 7.
                var ss = claimValue.Split(',')
                                   .Where(x => x.EndsWith("RD/TOK") && x.StartsWith($"{requestOrgId}/{ScopeTypes.TokenStore}~"))
                                   .Select(x => x.Split("/")[1].Split("~")[1]);

                // A wildcard claim is dropped rather than expanding the list, so an empty result
                // can mean either no claims or all stores.
                tokenStoreIds.AddRange(ss.Where(x => x != "0").Select(x => int.Parse(x)));    // Zero is the wildcard - allow all token stores.
            }
            return tokenStoreIds;
        }

        public static bool AnyPermissionAllowTokenStoreTokenRead(string claimValue, int requestOrgId)
        {
            // Unlike GetTokenStoreIdsForTksTokenRead, this also accepts system scope and
            // all-operation claims.
            return claimValue.Split(',')
                             .Any(x => (x.StartsWith($"{requestOrgId}/{ScopeTypes.System}~0") || x.StartsWith($"{requestOrgId}/{ScopeTypes.TokenStore}~")) 
                                    && (x.EndsWith("/*/*") || x.EndsWith("/*/TOK") || x.EndsWith("/RD/TOK")));
        }

        public static bool CanUserPotentiallyDeleteTokens(string claimValue, int orgId)
        {
            // The suffix test has no leading slash, so any claim ending in these characters
            // matches, whatever its scope.
            return claimValue.Split(',')
                .Any(x => x.StartsWith(orgId.ToString() + "/") && (x.EndsWith("DE/TOK") || x.EndsWith("*/*") ||
                                                             x.EndsWith("*/TOK")));
        }

        public static bool CanUserPotentiallyChangeTokenCondition(string claimValue, int orgId)
        {
            return claimValue.Split(',')
                .Any(x => x.StartsWith(orgId.ToString() + "/") && (x.EndsWith("CC/TOK") ||  x.EndsWith("*/*") ||
                                                             x.EndsWith("*/TOK")));
        }
    }

    // For details on the permission string structure see:
    // z configurations\AuthorizationServer\User Permission Strings.txt

    public class ScopeComponent
    {
        /// <summary>
        /// One type~id pair of a scope; ObjectId stays a string because 0 and -1 are used as
        /// special values.
        /// </summary>
        public string ObjectType { get; set; }      public string ObjectId { get; set; }
    }

    // Original version of valid scopes before users could grant permissions to described groups of objects (such as identity groups).
    // The permission scope hierarchy is now described in:
    // User Permission Strings.txt
    public static class ScopeTypes
    {
        /// <summary>
        /// The Description text is what GetScopeTypeList shows; every string constant needs one, or
        /// the list building throws a null reference.
        /// </summary>
        [Description("Token Store")]
        public const string TokenStore = "TKS";

        [Description("User Directory")]
        public const string IdentitySource = "IDS";     

        /// <summary>
        /// "*" is the system scope type, so "*~0" is the system-wide scope.
        /// </summary>
        [Description("System")]
        public const string System = "*";               

        public static object GetScopeTypeList()
        {
            // Reflection picks up every public string field, so adding a constant adds it to the
            // list automatically.
            return typeof(ScopeTypes).GetFields()
                                     .Where(x => x.FieldType == typeof(string)) 
                                     .Select(field => new { Desc = ((DescriptionAttribute)field.GetCustomAttributes(false).Where(x => x.GetType() == typeof(DescriptionAttribute)).FirstOrDefault()).Description, Constant = field.GetValue(null) })
                                     .ToList();
        }
    }
}
