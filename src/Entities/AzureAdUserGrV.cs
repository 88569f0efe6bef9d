/*
 * Holds a user's id, UPN, display name, seed delivery email and group ids; GroupIds starts as an
 * empty list rather than null.
 */
namespace ApplicationCore.Entities;

public class AzureAdUserGrV
{
    public AzureAdUserGrV()
    {
        GroupIds = new List<string>();
    }

    public string Id { get; set; }

    public string Upn { get; set; }

    public string SeedDeliveryEmail { get; set; }

    public string DisplayName { get; set; }

    public List<string> GroupIds { get; set; }
}
