/*
 * One application registration's id and secret, tagged with the multitenant type it serves.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

public class AzureMultitenantRegistration
{
    public int AzureMultitenantRegistrationId { get; set; }

    public string ApplicationId { get; set; }

    public string ApplicationSecret { get; set; }

    public AzureMultitenantType AzureMultitenantType { get; set; }
}
