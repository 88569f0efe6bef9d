/*
 * Has no properties, so an instance carries nothing beyond its type.
 */
namespace ApplicationCore.Entities.AzureAuthenticationMethods;

public class AzureMicrosoftAuthenticatorMethod
{
}
