/*
 * Pages an organisation's users with a non-blank UserName, ordered by Email, matching a term
 * against user name, first name or last name.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class UserSelect2FilterPaginatedSpecification : Specification<User>
{
    public UserSelect2FilterPaginatedSpecification(int skip, int take, int orgId, string term)
    {

        string firstNameValue = term;
        string lastNameValue = term;
        // Empty entries are dropped, so "Ann  Lee" searches first name Ann and last name Lee;
        // words past the second are ignored.
        string[] values = term.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        if (values.Length > 1)
        {
            firstNameValue = values[0];
            lastNameValue = values[1];
        }
        // A whitespace-only term turns off name matching, leaving only the organisation and
        // UserName checks.
        Query.Where(x => x.OrgId == orgId && !string.IsNullOrWhiteSpace(x.UserName) && (string.IsNullOrWhiteSpace(term) || x.UserName.ToUpper().Contains(term.ToUpper())|| x.FirstName.ToUpper().Contains(firstNameValue.ToUpper()) || x.LastName.ToUpper().Contains(lastNameValue.ToUpper())));
        Query.OrderBy(x => x.Email);
        Query.Skip(skip).Take(take);
    }
}
