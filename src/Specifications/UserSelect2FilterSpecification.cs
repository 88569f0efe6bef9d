/*
 * Filters an organisation's users with a non-blank UserName by a term tried against user name,
 * first name or last name, without ordering or paging.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class UserSelect2FilterSpecification : Specification<User>
{
    public UserSelect2FilterSpecification(int orgId, string term)
    {

        string firstNameValue = term;
        string lastNameValue = term;
        // Splits on each single space without dropping empty pieces; "Mary Ann" searches first
        // name Mary and last name Ann.
        string[] values = term.Split(' ');
        if(values.Length > 1)
        {
            firstNameValue = values[0];
            lastNameValue = values[1];
        }
        Query.Where(x => x.OrgId == orgId && !string.IsNullOrWhiteSpace(x.UserName) && (string.IsNullOrWhiteSpace(term) || x.UserName.ToUpper().Contains(term.ToUpper())|| x.FirstName.ToUpper().Contains(firstNameValue.ToUpper()) || x.LastName.ToUpper().Contains(lastNameValue.ToUpper())));
    }
}
