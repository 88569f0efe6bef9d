/*
 * Declares no members, so only its type tells it apart.
 */
namespace ApplicationCore.Entities.AzureAuthenticationMethods;

public class AzurePhoneAuthenticationMethod
{
}
