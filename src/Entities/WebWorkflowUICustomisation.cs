using ApplicationCore.Authorization;
using ApplicationCore.Interfaces;

namespace ApplicationCore.Entities;

/// <summary>
/// The look of the sign-in pages for some applications of an organisation, or for all of them
/// (AllApplications). Customisations are top-level objects of an organisation, so only a system
/// scope permission reaches them.
/// </summary>
public class WebWorkflowUICustomisation : IObjectAuthPropertyCheck
{
    public int WebWorkflowUICustomisationId { get; set; }
    public int OrgId { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public bool Enabled { get; set; }
    public bool AllApplications { get; set; }
    public string HtmlTitle { get; set; }
    public string Css { get; set; }
    public string HeaderLeftHtml { get; set; }
    public string HeaderCentreHtml { get; set; }
    public string HeaderRightHtml { get; set; }
    public string HeaderContentTopHtml { get; set; }
    public string HeaderContentBottomHtml { get; set; }
    public string FooterContentHtml { get; set; }
    public string FooterLeftHtml { get; set; }
    public string FooterCentreHtml { get; set; }
    public string FooterRightHtml { get; set; }

    /// <summary>
    /// Either a data URI or a URL.
    /// </summary>
    public string BackgroundImageDataUriOrUrl { get; set; }

    public List<Application> Applications { get; set; }

    public string GetAuthObjectType()
    {
        return "WWC";
    }

    public string GetAuthObjectId()
    {
        return WebWorkflowUICustomisationId.ToString();
    }

    public string GetAuthObjectOrgId()
    {
        return OrgId.ToString();
    }

    public Task<bool> IsObjectWithinPermissionScope(List<PermissionScope> permissionScopes)
    {
        return PermissionScope.AnyIsSystemScope(permissionScopes);
    }
}
