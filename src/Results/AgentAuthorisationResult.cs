/*
 * Carries an authorisation flag for an agent and a string-keyed map of claim values.
 */
namespace ApplicationCore.Results;
public class AgentAuthorisationResult
{
    public bool IsAuthorized { get; set; }
    public Dictionary<string, string> Claims { get; set; }
}
