namespace ApplicationCore.Entities.AzureAuthenticationMethods;

public class AzureSoftwareOathAuthenticationMethod
{
}
