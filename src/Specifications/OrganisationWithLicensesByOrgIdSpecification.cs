/*
 * Fetches one organisation by OrgId with its Licenses loaded; the Where and the Include sit in
 * separate statements but build one combined query.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
namespace ApplicationCore.Specifications;
public class OrganisationWithLicensesByOrgIdSpecification: Specification<Organisation>
   
{
    public OrganisationWithLicensesByOrgIdSpecification(int orgId)
    {
        Query.
            Where(x=>x.OrgId == orgId);
       

        Query.Include(x => x.Licenses);


    }
}
