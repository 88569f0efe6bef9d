/*
 * Selects the RFID token policies belonging to the given organisation, with no related data
 * loaded.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
namespace ApplicationCore.Specifications;
public class RfidTokenPolicyByOrgIdSpecification : Specification<RfidTokenPolicy>
   
{
    public RfidTokenPolicyByOrgIdSpecification(int orgId)
    {
        Query.Where(x=>x.OrgId == orgId);
    }
}
