/*
 * Creates organisations, including on-premises ones, which return a result. It also answers
 * per-organisation questions: whether a safe-id subdomain exists, the token count across token
 * stores, and two capability flags.
 */
using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace ApplicationCore.Interfaces;

public interface IOrganisationService
{
    Task CreateOrganisation(CreateOrganisationRequest createOrganisationRequest);
    Task<bool> DoesSafeIdSubdomainExist(string safeIdDomain);
    Task<int> NumberOfTokensInOrganisationTokenStores(int orgId);
    Task<CreateOnPremisesOrganisationResult> CreateOnPremisesOrganisation(CreateOnPremisesOrganisationRequest createOnPremisesOrganisationRequest);
    Task<bool> CanManageOtherAuthenticationMethods(int orgId);
    Task<bool> AllowUserToChooseUseNewApiOptionWhenCreatingAzureIds(int orgId);
}
