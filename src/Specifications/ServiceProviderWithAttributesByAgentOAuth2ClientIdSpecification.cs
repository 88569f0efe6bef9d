/*
 * Finds service providers where any linked agent has the given OAuth2ClientId, and loads
 * ServiceProviderAttributes. A provider with several such agents still appears once, because Any
 * only tests for a match.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class ServiceProviderWithAttributesByAgentOAuth2ClientIdSpecification : Specification<ServiceProvider>
{
    public ServiceProviderWithAttributesByAgentOAuth2ClientIdSpecification(string oAuth2ClientId)
    {
        Query
            .Where(x=> x.Agents.Any(x=>x.OAuth2ClientId == oAuth2ClientId))
            .Include(x => x.ServiceProviderAttributes);
    }
}
