/*
 * An empty class with no members of its own.
 */
namespace ApplicationCore.Entities.AzureAuthenticationMethods;

public class AzureUserAuthenticationMethods
{
}
