/*
 * Selects the OTP token policies belonging to the given organisation, without loading any related
 * data.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
namespace ApplicationCore.Specifications;
public class OtpTokenPolicyByOrgIdSpecification : Specification<OtpTokenPolicy>
   
{
    public OtpTokenPolicyByOrgIdSpecification(int orgId)
    {
        Query.Where(x=>x.OrgId == orgId);
    }
}
