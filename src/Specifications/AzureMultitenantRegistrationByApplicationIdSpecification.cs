/*
 * Finds AzureMultitenantRegistration rows by a string ApplicationId using plain string equality,
 * with no case folding, unlike the tenant id lookups.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications
{
    public class AzureMultitenantRegistrationByApplicationIdSpecification : Specification<AzureMultitenantRegistration>
    {
        public AzureMultitenantRegistrationByApplicationIdSpecification(string applicationId)
        {
            Query
               .Where(x => x.ApplicationId == applicationId);
        }
    }
}
