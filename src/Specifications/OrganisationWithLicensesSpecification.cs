/*
 * Has no filter, so it selects every organisation and eagerly loads each one's Licenses
 * collection.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
namespace ApplicationCore.Specifications;
public class OrganisationWithLicensesSpecification : Specification<Organisation>
   
{
    public OrganisationWithLicensesSpecification()
    {
       
        Query.Include(x => x.Licenses);
    }
}
