using ApplicationCore.Authorization;

namespace ApplicationCore.Entities;

/// <summary>
/// One grant of a role: operation ObjectOperation on object ObjectId ("0" for all) of type
/// ObjectType, within a scope. Written as org/scope/objectId/operation/objectType by
/// PermissionsHelper.GetPermissionString.
/// </summary>
public class Permission
{
    private Permission()
    {
    }

    public Permission(Organisation organisation, Role role, string objectOperation, int objectId, string objectType,
        PermissionScope scope)
    {
        Organisation = organisation;
        Role = role;
        ObjectOperation = objectOperation;
        ObjectId = objectId;
        ObjectType = objectType;
        Scope = scope;
    }

    public int PermissionId { get; set; }

    public int OrgId { get; set; }

    public Organisation Organisation { get; set; }

    public int RoleId { get; set; }

    public Role Role { get; set; }

    public string ObjectOperation { get; set; }

    public int ObjectId { get; set; }

    public string ObjectType { get; set; }

    /// <summary>
    /// The scope as type~id components. When null, the older single ScopeType~ScopeId pair applies.
    /// Stored as its scope string (PermissionsHelper.GetScopeStringFromPermissionScope and
    /// GetPermissionScopeFromScopeString convert both ways).
    /// </summary>
    public PermissionScope Scope { get; set; }

    public string ScopeType { get; set; }

    public int ScopeId { get; set; }
}
