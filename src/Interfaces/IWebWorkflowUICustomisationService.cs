using ApplicationCore.Entities;
using ApplicationCore.Requests;

namespace ApplicationCore.Interfaces;

/// <summary>
/// Gets and stores the UI customisation for web workflows.
/// </summary>
public interface IWebWorkflowUICustomisationService
{
    /// <summary>
    /// Gets the appropriate <see cref="WebWorkflowUICustomisation"/> for the provided applcaition and orgId.
    /// If no <see cref="WebWorkflowUICustomisation"/> is found for the application and orgId combination then it will
    /// try to return a default customisation for the orgId using applicationId 0.
    /// If no default customisation is found for the orgId then it will return the default customisation for all orgs (applicationId 0, orgId 0).
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="orgId"></param>
    /// <returns></returns>
    Task<WebWorkflowUICustomisation> GetWebWorkflowUICustomisation(int applicationId, int orgId);

    /// <summary>
    /// Creating or updating a customisation with applicationId 0 makes it the org's fallback, and
    /// with orgId 0 as well it becomes the global fallback that GetWebWorkflowUICustomisation uses
    /// last.
    /// </summary>
    Task CreateWebWorkflowUICustomisation(CreateWebWorkflowUICustomisationRequest request);

    Task UpdateWebWorkflowUICustomisation(UpdateWebWorkflowUICustomisationRequest request);
}
