/*
 * Has no Where, so it selects every organisation; the two separate Query calls add to one
 * specification and load both Licenses and Contacts.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;
public class OrganisationWithLicensesAndContactsSpecification : Specification<Organisation>
{
    public OrganisationWithLicensesAndContactsSpecification()
    {
        Query.Include(x => x.Licenses);

        Query.Include(x => x.Contacts);

    }
}
