namespace ApplicationCore.Entities;

/// <summary>
/// How a user can get an authorisation code to register a token. Each channel is a
/// (channel name, obscured address) pair, e.g. ("EMAIL", "jo***@example.com").
/// </summary>
public class TokenSelfAuthorisationOptions
{
    public List<KeyValuePair<string, string>> AuthorisationCodeChannels { get; set; }

    public string ContactInformationForAuthorisation { get; set; }

    public bool UserCanSendAuthorisationCode { get; set; }
}
