namespace ApplicationCore.Entities.AzureAuthenticationMethods;

public class AzureFido2AuthenticationMethod
{
}
