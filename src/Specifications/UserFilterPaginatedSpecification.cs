/*
 * Builds one page of an organisation's users, leaving out LiveView users and narrowing by optional
 * case-insensitive substring filters. Both constructors load tokens with their products, roles,
 * and identities with their tokens and products, then order by Email and apply skip and take. They
 * differ only in name matching: separate first and last name filters, or one name tried against
 * either field.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class UserFilterPaginatedSpecification : Specification<User>
{
    public UserFilterPaginatedSpecification(int skip, int take, int orgId, string emailAddress, string firstName, string lastName)
    {
        // A null or whitespace filter is skipped; otherwise both sides are uppercased, so "smi"
        // matches "Smith".
        Query.Where(x => x.OrgId == orgId 
                        && !x.LiveView
                        && (string.IsNullOrWhiteSpace(emailAddress) || x.Email.ToUpper().Contains(emailAddress.ToUpper()))
                        && (string.IsNullOrWhiteSpace(firstName) || x.FirstName.ToUpper().Contains(firstName.ToUpper()))
                        && (string.IsNullOrWhiteSpace(lastName) || x.LastName.ToUpper().Contains(lastName.ToUpper())));
        Query.Include(x => x.Tokens)
                .ThenInclude(x => x.TokenProduct);
        Query.Include(x => x.Roles);
        Query.Include(x => x.UserIdentities)
                .ThenInclude(x => x.Tokens)
                .ThenInclude(x => x.TokenProduct);
        Query.OrderBy(x => x.Email);
        // With skip 20 and take 10 the page holds the 21st to 30th matching users by Email.
        Query.Skip(skip).Take(take);
        
    }

    /// <summary>
    /// One name term matches first or last name, so "lee" finds both "Lee Ross" and "Anna Lee".
    /// </summary>
    public UserFilterPaginatedSpecification(int skip, int take, int orgId, string emailAddress, string name)
    {
        Query.Where(x => x.OrgId == orgId 
                        && !x.LiveView
                        && (string.IsNullOrWhiteSpace(emailAddress) || x.Email.ToUpper().Contains(emailAddress.ToUpper()))
                        && (string.IsNullOrWhiteSpace(name) || x.FirstName.ToUpper().Contains(name.ToUpper()) || x.LastName.ToUpper().Contains(name.ToUpper())));
        Query.OrderBy(x => x.Email);
        Query.Include(x => x.Tokens)
                .ThenInclude(x => x.TokenProduct);
        Query.Include(x => x.Roles);
        Query.Include(x => x.UserIdentities)
                .ThenInclude(x => x.Tokens)
                .ThenInclude(x => x.TokenProduct);
        Query.Skip(skip).Take(take);
        
    }
}
