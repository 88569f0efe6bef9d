/*
 * Selects all groups of one organisation, unpaged and without related data.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class GroupFilterSpecification : Specification<Group>
{
    public GroupFilterSpecification(int orgId)
    {
        Query.Where(x => x.OrgId == orgId);
    }
}
