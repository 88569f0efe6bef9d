/*
 * Holds the identity, role and permission list of a caller, with checks against that list and
 * role.
 */
namespace ApplicationCore.Common.Data
{
    public class AuthData
    {
        public long Id { get; set; }
        public string Email { get; set; }
        public string UserType { get; set; }
        public string Role { get; set; }
        public string Branch { get; set; }
        public List<string> Permissions { get; set; }
        public string Username { get; set; }
        public string Name { get; set; }
        public bool HasPermission(string permission)
        {
            // True for an exact match or whenever "super-permission" is present, e.g.
            // HasPermission("x") with ["super-permission"] returns true.
            if (Permissions.Contains(permission) || Permissions.Contains("super-permission"))
                return true;
            return false;
        }
        public bool HasRole(string role)
        {
            // A case-sensitive ordinal comparison.
            return Role == role;
        }

        public bool IsSuperAdmin() => Permissions.Contains("super-permission");

    }
}
