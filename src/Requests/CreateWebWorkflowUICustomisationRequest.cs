/*
 * Fields for creating a web workflow UI customisation in an organisation: a page title, CSS, HTML
 * fragments for the header and footer regions, and a background image given as a data URI or URL.
 * AllApplications sits beside AssignedApplicationIds for choosing the applications it covers.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class CreateWebWorkflowUICustomisationRequest : RequestBase
{
    public CreateWebWorkflowUICustomisationRequest(ServiceType serviceType, string nameOfUserMakingRequest,
        string? userIdMakingRequest) : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, null)
    {
    }
    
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
    
    public string BackgroundImageDataUriOrUrl { get; set; }
    
    /// <summary>
    /// Has no initial value, so it stays null unless a caller sets it.
    /// </summary>
    public List<int> AssignedApplicationIds { get; set; }
}
