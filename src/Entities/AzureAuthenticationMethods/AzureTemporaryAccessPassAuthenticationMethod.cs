/*
 * No properties are declared, so an instance carries no values.
 */
namespace ApplicationCore.Entities.AzureAuthenticationMethods;

public class AzureTemporaryAccessPassAuthenticationMethod
{
}
