/*
 * Declares no members, so an instance holds no data of its own.
 */
namespace ApplicationCore.Entities.AzureAuthenticationMethods;

public class AzureEmailAuthenticationMethod
{
}
