/*
 * Filters an organisation's users, leaving out LiveView users, with the same optional
 * case-insensitive filters as the paginated listing but no includes, ordering or paging.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class UserFilterSpecification : Specification<User>
{
    public UserFilterSpecification(int orgId, string emailAddress, string firstName, string lastName)
    {
        // A null or whitespace filter drops out; with firstName "an" and lastName blank, "Anna
        // Lee" and "Dan Moss" both match.
        Query.Where(x => x.OrgId == orgId 
                        && !x.LiveView
                        && (string.IsNullOrWhiteSpace(emailAddress) || x.Email.ToUpper().Contains(emailAddress.ToUpper()))
                        && (string.IsNullOrWhiteSpace(firstName) || x.FirstName.ToUpper().Contains(firstName.ToUpper()))
                        && (string.IsNullOrWhiteSpace(lastName) || x.LastName.ToUpper().Contains(lastName.ToUpper())));
    }

    /// <summary>
    /// One name term is matched against either first or last name, so "lee" finds "Lee Ross" and
    /// "Anna Lee".
    /// </summary>
    public UserFilterSpecification(int orgId, string emailAddress, string name)
    {
        Query.Where(x => x.OrgId == orgId 
                        && !x.LiveView
                        && (string.IsNullOrWhiteSpace(emailAddress) || x.Email.ToUpper().Contains(emailAddress.ToUpper()))
                        && (string.IsNullOrWhiteSpace(name) || x.FirstName.ToUpper().Contains(name.ToUpper()) || x.LastName.ToUpper().Contains(name.ToUpper())));
    }
}
