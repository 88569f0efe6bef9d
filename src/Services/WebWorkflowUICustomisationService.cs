/*
 * Creates, looks up and updates per-organisation web workflow UI customisations, which carry CSS,
 * HTML fragments, a title and a background image. A customisation either covers all of an
 * organisation's applications or is linked to listed applications. Create and update first check
 * permissions, then reject conflicting enabled customisations, then build the application list
 * before a single repository add or update call. Any failed check throws before that call. Lookup
 * prefers a customisation found for the application and falls back to the organisation's top-level
 * one.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Specifications;

namespace ApplicationCore.Services;
public class WebWorkflowUICustomisationService : IWebWorkflowUICustomisationService
{
    /// <summary>
    /// Stores customisations, and its specification lookups choose which customisation applies to
    /// an application or organisation.
    /// </summary>
    private readonly IAsyncRepository<WebWorkflowUICustomisation> _asyncWebWorkflowUICustomisationRepository;
    /// <summary>
    /// Loads applications together with their existing customisations so assignments can be
    /// validated and linked.
    /// </summary>
    private readonly IAsyncRepository<Application> _asyncApplicationRepository;

    /// <summary>
    /// Both repositories are injected, and the service holds no other state.
    /// </summary>
    public WebWorkflowUICustomisationService(
        IAsyncRepository<WebWorkflowUICustomisation> asyncWebWorkflowUICustomisationRepository,
        IAsyncRepository<Application> asyncApplicationRepository)
    {
        _asyncWebWorkflowUICustomisationRepository = asyncWebWorkflowUICustomisationRepository;
        _asyncApplicationRepository = asyncApplicationRepository;
    }

    /// <summary>
    /// Steps run in order: permission, all-applications conflict, per-application validation, then
    /// one AddAsync. A throw at any step means AddAsync is never called.
    /// </summary>
    public async Task CreateWebWorkflowUICustomisation(CreateWebWorkflowUICustomisationRequest request)
    {
        // Checks the caller's permission claim against the organisation named in the request,
        // before any repository access.
        if (!PermissionsHelper.CanUserCreateTopLevelResourceOrInstallLicense(request.PermissionsClaimValue, request.OrgId, "WWC"))
        {
            throw new AuthorizationException("You do not have the permissions required to create a Web Workflow UI Customisation");
        }

        // Disabled or application-specific customisations skip this check, so this check never
        // blocks them.
        if (request.AllApplications && request.Enabled)  // Only one customisation can be set 'AllApplications' to 'true', and this 'AllApplications' customisation must be enabled
        {
            // Any result from the organisation's top-level lookup blocks creation. For example, an
            // organisation that already has an enabled all-applications design cannot get a second
            // one.
            var allApplicationsCustomisation = await _asyncWebWorkflowUICustomisationRepository.FirstOrDefaultAsync(new WebWorkflowUITopLevelCustomisationByOrgId(request.OrgId));
            if (allApplicationsCustomisation != null)
            {
                throw new ArgumentException($"A enabled customisation ({allApplicationsCustomisation.Name}) with All Applications set to true already exists");
            }
        }

        // Create new Web Workflow UI Customisation
        var webWorkflowUICustomisation = new WebWorkflowUICustomisation
        {
            OrgId = request.OrgId,
            Name = request.Name,
            Description = request.Description,
            Enabled = request.Enabled,
            AllApplications = request.AllApplications,
            BackgroundImageDataUriOrUrl = request.BackgroundImageDataUriOrUrl,
            Css = request.Css,
            FooterCentreHtml = request.FooterCentreHtml,
            FooterContentHtml = request.FooterContentHtml,
            FooterLeftHtml = request.FooterLeftHtml,
            FooterRightHtml = request.FooterRightHtml,
            HeaderLeftHtml = request.HeaderLeftHtml,
            HeaderCentreHtml = request.HeaderCentreHtml,
            HeaderContentBottomHtml = request.HeaderContentBottomHtml,
            HeaderContentTopHtml = request.HeaderContentTopHtml,
            HeaderRightHtml = request.HeaderRightHtml,
            HtmlTitle = request.HtmlTitle
        };

        // When AllApplications is true, Applications is not set here and AssignedApplicationIds is
        // ignored.
        if (!request.AllApplications) // Only if AllApplications is false, we assign this Web Workflow UI Customisation to one or more Applications
        {
            webWorkflowUICustomisation.Applications = new List<Application>();
            // IDs are loaded one at a time. An empty list yields a customisation linked to no
            // application.
            foreach (var applicationId in request.AssignedApplicationIds)
            {
                // Loads the application with its current customisations, which the
                // enabled-conflict check below reads.
                var applicationWithWebWorkflowUICustomisation = await _asyncApplicationRepository.FirstOrDefaultAsync(new ApplicationWithWebWorkflowUICustomisationSpecification(applicationId));
                if (applicationWithWebWorkflowUICustomisation == null)
                {
                    throw new ArgumentException($"Application with ID {applicationId} not found");
                }

                // Compared with request.OrgId, the same organisation the permission check used, so
                // an existing application from another organisation is rejected.
                if (applicationWithWebWorkflowUICustomisation.OrgId != request.OrgId)
                {
                    throw new AuthorizationException("You are not authorized to assign a Web Workflow UI Customisation to one or more of the selected Applications");
                }

                // If this is an enabled customisation then check to see if the application already has one assigned (an application can only have 1 enabled customisation)
                var existingCustomisation = applicationWithWebWorkflowUICustomisation.WebWorkflowUICustomisations.FirstOrDefault(x => x.Enabled == true);
                // Blocks only when both sides are enabled. A disabled new design may join an
                // application that already has an enabled one, and an enabled design may join an
                // application whose existing designs are all disabled.
                if (existingCustomisation != null && request.Enabled)
                {
                    throw new AuthorizationException($"An enabled Web Workflow UI Customisation ({existingCustomisation.Name}) is already assigned to this application");
                }
                // Only applications that pass every check are linked.
                webWorkflowUICustomisation.Applications.Add(applicationWithWebWorkflowUICustomisation);
            }
        }

        // Saves the customisation and, through its Applications list, its links to the loaded
        // applications in one call.
        await _asyncWebWorkflowUICustomisationRepository.AddAsync(webWorkflowUICustomisation);
    }

    /// <summary>
    /// Resolution order is the application-specific customisation first, then the organisation's
    /// top-level one. Returns null when neither lookup finds anything.
    /// </summary>
    public async Task<WebWorkflowUICustomisation?> GetWebWorkflowUICustomisation(int applicationId, int orgId)
    {
        var customisation = await _asyncWebWorkflowUICustomisationRepository.FirstOrDefaultAsync(new WebWorkflowUICustomisationByApplicationIdSpecification(applicationId));
        if (customisation == null)
        {
            // orgId is read only here, in the fallback.
            customisation = await _asyncWebWorkflowUICustomisationRepository.FirstOrDefaultAsync(new WebWorkflowUITopLevelCustomisationByOrgId(orgId));
        }
        return customisation;
    }

    /// <summary>
    /// Loads the stored design, checks permission on it, then rechecks the all-applications and
    /// per-application rules while excluding the design itself, before one UpdateAsync.
    /// </summary>
    public async Task UpdateWebWorkflowUICustomisation(UpdateWebWorkflowUICustomisationRequest request)
    {
        // An unknown ID throws ArgumentException before any permission check runs.
        var webWorkflowUICustomisation = await _asyncWebWorkflowUICustomisationRepository.FirstOrDefaultAsync(new WebWorkflowUICustomisationWithApplicationsByIdSpecification(request.WebWorkflowUICustomisationId));
        if (webWorkflowUICustomisation == null)
        {
            throw new ArgumentException("Web Workflow UI Customisation not found!");
        }

        // The client claims for the 'update' request must be for an organisation who owns the webworkflow being updated
        if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, webWorkflowUICustomisation, "UP"))
        {
            // The permission check receives the stored entity rather than an organisation ID taken
            // from the request.
            throw new AuthorizationException("You do not have the permissions required to update this Web Workflow UI Customisation");
        }

        // Uses the stored design's OrgId, the organisation that the permission check verified.
        if (request.AllApplications && request.Enabled)  // Only one customisation can be set 'AllApplications' to 'true', and this 'AllApplications' customisation must be enabled
        {
            var allApplicationsCustomisation = await _asyncWebWorkflowUICustomisationRepository.FirstOrDefaultAsync(new WebWorkflowUITopLevelCustomisationByOrgId(webWorkflowUICustomisation.OrgId));
            // The ID comparison lets an enabled all-applications design be re-saved without
            // conflicting with its own stored row.
            if (allApplicationsCustomisation != null && allApplicationsCustomisation.WebWorkflowUICustomisationId != webWorkflowUICustomisation.WebWorkflowUICustomisationId)
            {
                throw new ArgumentException($"An enabled customisation ({allApplicationsCustomisation.Name}) with All Applications set to true already exists");
            }
        }

        // Update Web Workflow UI Customisation
        webWorkflowUICustomisation.Name = request.Name;
        // Every content field is overwritten from the request, so a null in the request clears the
        // stored value. There is no partial update.
        webWorkflowUICustomisation.Description = request.Description;
        webWorkflowUICustomisation.Enabled = request.Enabled;
        webWorkflowUICustomisation.AllApplications = request.AllApplications;
        webWorkflowUICustomisation.BackgroundImageDataUriOrUrl = request.BackgroundImageDataUriOrUrl;
        webWorkflowUICustomisation.Css = request.Css;
        webWorkflowUICustomisation.FooterCentreHtml = request.FooterCentreHtml;
        webWorkflowUICustomisation.FooterContentHtml = request.FooterContentHtml;
        webWorkflowUICustomisation.FooterLeftHtml = request.FooterLeftHtml;
        webWorkflowUICustomisation.FooterRightHtml = request.FooterRightHtml;
        webWorkflowUICustomisation.HeaderCentreHtml = request.HeaderCentreHtml;
        webWorkflowUICustomisation.HeaderContentBottomHtml = request.HeaderContentBottomHtml;
        webWorkflowUICustomisation.HeaderContentTopHtml = request.HeaderContentTopHtml;
        webWorkflowUICustomisation.HeaderLeftHtml = request.HeaderLeftHtml;
        webWorkflowUICustomisation.HeaderRightHtml = request.HeaderRightHtml;
        webWorkflowUICustomisation.HtmlTitle = request.HtmlTitle;

        // By resetting the Applications context, we assign, unassign and reassign applications in one transaction
        webWorkflowUICustomisation.Applications = new List<Application>();
        // Applications was just replaced with an empty list, so with AllApplications true every
        // prior link is dropped and AssignedApplicationIds is ignored.
        if (!request.AllApplications) // Only if AllApplications is false, we assign this Web Workflow UI Customisation to one or more Applications
        {
            foreach (var applicationId in request.AssignedApplicationIds)
            {
                // An unknown ID throws here, and UpdateAsync is never reached.
                var applicationWithWebWorkflowUICustomisation = await _asyncApplicationRepository.FirstOrDefaultAsync(new ApplicationWithWebWorkflowUICustomisationSpecification(applicationId));
                if (applicationWithWebWorkflowUICustomisation == null)
                {
                    throw new ArgumentException($"Application with ID {applicationId} not found");
                }

                // Compared against the design's OrgId, as in the all-applications check above.
                if (applicationWithWebWorkflowUICustomisation.OrgId != webWorkflowUICustomisation.OrgId)
                {
                    throw new AuthorizationException("You are not authorized to assign a Web Workflow UI Customisation to one or more of the selected Applications");
                }
                
                // If this is an enabled customisation then check to see if there is another enabled customisation already assigned to the application as an application can only have 1 enabled customisation assigned to it
                var existingCustomisation = applicationWithWebWorkflowUICustomisation.WebWorkflowUICustomisations.FirstOrDefault(x => x.Enabled == true && x.WebWorkflowUICustomisationId != request.WebWorkflowUICustomisationId);
                // The filter above excludes this design's own ID, so an application already linked
                // to it passes. For example, app 7 linked only to design 3 stays allowed when
                // design 3 is updated while enabled.
                if (existingCustomisation != null && request.Enabled)
                {
                    throw new AuthorizationException($"An enabled Web Workflow UI Customisation ({existingCustomisation.Name}) is already assigned to this application");
                }
                // Rebuilds the full link set from the request, one validated application at a
                // time.
                webWorkflowUICustomisation.Applications.Add(applicationWithWebWorkflowUICustomisation);
            }
        }

        // Persists the field changes and the rebuilt application links together, relying on the
        // replaced list to drop links not named in the request.
        await _asyncWebWorkflowUICustomisationRepository.UpdateAsync(webWorkflowUICustomisation);
    }
}
