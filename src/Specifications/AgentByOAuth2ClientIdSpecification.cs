/*
 * Finds Agents by OAuth2 client id, trimming and lowercasing both sides so spacing and letter case
 * do not affect the match.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
namespace ApplicationCore.Specifications
{
    public class AgentByOAuth2ClientIdSpecification : Specification<Agent>
    {
        public AgentByOAuth2ClientIdSpecification(string oAuth2ClientId)
        {
            Query.Where(x => x.OAuth2ClientId.Trim().ToLower() == oAuth2ClientId.Trim().ToLower());
        }

    }
}
