using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

/// <summary>
///     Represents an azure key vault.resource.  This is required to store certificates used to authenticate access user accounts.
/// </summary>
public class AzureKeyVault
{
    public int AzureKeyVaultId { get; set; }

    public int OrgId { get; set; }

    public string KeyVaultName { get; set; }

    public int IdentityProviderId { get; set; }

    public string TenantId { get; set; }

    public string KeyVaultUrl { get; set; }

    //created in azure active directory
    public string ClientId { get; set; }

    //created in the key vault resource when creating a corresponding app registration object for the service principal in azure active directory
    public string ClientSecret { get; set; }

    //the azure multitenant type for the registered azure application associated with the service principal
    public AzureMultitenantType IdentityProviderAzureMultitenantType { get; set; }

    /// <summary>
    ///     The organisation associated with this azure key vault.
    /// </summary>
    public Organisation Organisation { get; set; }

    /// <summary>
    ///     The identity provider associated with this azure key vault.
    /// </summary>
    public OpendIdIdentityProvider OpendIdIdentityProvider { get; set; }
}
