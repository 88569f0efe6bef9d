/*
 * Returns a nullable OAuth2 client ID and client secret for an agent.
 */
namespace ApplicationCore.Results;
public class CreateAgentResult
{
    public string? OAuth2ClientId { get; set; }
    public string? ClientSecret { get; set; }
}
