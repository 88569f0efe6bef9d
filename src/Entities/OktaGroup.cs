namespace ApplicationCore.Entities;

/// <summary>
/// A group in an Okta directory.
/// </summary>
public class OktaGroup
{
    public string Id { get; set; }

    public OktaGroupProfile Profile { get; set; }
}

public class OktaGroupProfile
{
    public string Name { get; set; }
}
