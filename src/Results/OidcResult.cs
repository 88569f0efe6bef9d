using ApplicationCore.Enums;

namespace ApplicationCore.Results;
/// <summary>
/// Either a redirect with form or query values, or an error to display.
/// </summary>
public class OidcResult
{
    /// <summary>
    /// The caller chooses NextAction, which decides how FormOrQueryValues are sent.
    /// </summary>
    public OidcResult(string entraRedirectUrl, OidcNextAction oidcNextAction, Dictionary<string, string> entraEamFormValues)
    {
        this.RedirectUrl = entraRedirectUrl;
        this.NextAction = oidcNextAction;
        this.FormOrQueryValues = entraEamFormValues;
    }

    /// <summary>
    /// Display an error to the end user
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="errorCode"></param>
    /// <param name="errorMessage"></param>
    public OidcResult(int? applicationId, int errorCode, string errorMessage)
    {
        this.ApplicationId = applicationId;
        this.NextAction = OidcNextAction.DisplayError;
        this.ErrorCode = errorCode;
        this.ErrorMessage = errorMessage;
    }

    public OidcNextAction NextAction { get; }
    public int? ApplicationId { get; }
    public string RedirectUrl { get; }
    public Dictionary<string, string> FormOrQueryValues { get; }
    /// <summary>
    /// This will be a non-null value only if there is an error 
    /// </summary>
    public int? ErrorCode { get; }
    public string ErrorMessage { get; }
}
