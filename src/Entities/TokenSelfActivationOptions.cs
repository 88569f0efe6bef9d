namespace ApplicationCore.Entities;

/// <summary>
/// How a user can get an activation code for a self-registered token. Each channel is a
/// (channel name, obscured address) pair, e.g. ("EMAIL", "jo***@example.com").
/// </summary>
public class TokenSelfActivationOptions
{
    public List<KeyValuePair<string, string>> ActivationCodeChannels { get; set; }

    public string ContactInformationForActivation { get; set; }

    public bool UserCanSendActivationCode { get; set; }
}
