/*
 * Declares no members, so it holds no policy values.
 */
namespace ApplicationCore.Entities.AzureAuthenticationMethods;

public class AzureTemporaryAccessPassPolicy
{
}
