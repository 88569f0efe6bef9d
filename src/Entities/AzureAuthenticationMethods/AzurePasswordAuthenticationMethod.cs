/*
 * An empty class with no fields or properties, so it holds no data.
 */
namespace ApplicationCore.Entities.AzureAuthenticationMethods;

public class AzurePasswordAuthenticationMethod
{
}
