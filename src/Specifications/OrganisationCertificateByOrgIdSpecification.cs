/*
 * Selects all certificates that belong to the given organisation, with no paging or ordering and
 * no related data loaded.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Specifications;
public class OrganisationCertificateByOrgIdSpecification : Specification<OrganisationCertificate>
{
    public OrganisationCertificateByOrgIdSpecification(int orgId)
    {
        Query.Where(i => i.OrgId == orgId);
    }
}
