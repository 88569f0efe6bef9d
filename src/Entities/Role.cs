namespace ApplicationCore.Entities;

/// <summary>
/// A named set of permissions held by users and groups.
/// </summary>
public class Role
{
    private Role()
    {
    }

    public Role(Organisation organisation, string name, string description, bool defaultRole)
    {
        Organisation = organisation;
        Name = name;
        Description = description;
        DefaultRole = defaultRole;
    }

    public int RoleId { get; set; }

    public int OrgId { get; set; }

    public Organisation Organisation { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    /// <summary>
    /// Set on the admin role that is created with the organisation.
    /// </summary>
    public bool DefaultRole { get; set; }

    public List<Permission> Permissions { get; set; }

    public List<User> Users { get; set; }
}
