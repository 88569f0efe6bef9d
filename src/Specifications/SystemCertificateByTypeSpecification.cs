/*
 * Matches system certificates whose SystemCertificateType equals the given enum value. The result
 * may hold zero, one or several certificates of that type.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Specifications;

public class SystemCertificateByTypeSpecification : Specification<SystemCertificate>
{
    public SystemCertificateByTypeSpecification(SystemCertificateType systemCertificateType)
    {
        Query
            .Where(x => x.SystemCertificateType == systemCertificateType);
    }
}
