/*
 * Declares switching an Azure identity source and identity provider to multitenant registration,
 * with OnTaskProgress for progress reporting. It also declares looking up the application id and
 * secret per AzureMultitenantType and checking whether an application id is valid.
 */
using ApplicationCore.EventArguments;
using ApplicationCore.Enums;
using ApplicationCore.Requests;
using System;
using System.Threading.Tasks;

namespace ApplicationCore.Interfaces;

public interface IAzureMultitenantRegistrationService
{
    event EventHandler<ProgressEventArgs> OnTaskProgress;

    Task SwitchAzureIdentitySourceAndIdentityProviderToMulitenant(AzureAdSwitchToMultitenantRequest request);
    Task<string> GetApplicationId(AzureMultitenantType azureMultitenantType);
    Task<string> GetApplicationSecret(AzureMultitenantType azureMultitenantType);

    Task<bool> IsApplicationIdValid(string applicationId);
}
