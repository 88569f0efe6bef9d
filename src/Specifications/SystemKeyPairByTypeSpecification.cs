/*
 * Matches system key pairs whose SystemKeyPairType equals the given enum value. The specification
 * itself does not limit the result to a single pair.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Specifications;

public class SystemKeyPairByTypeSpecification : Specification<SystemKeyPair>
{
    public SystemKeyPairByTypeSpecification(SystemKeyPairType systemKeyPairType)
    {
        Query
            .Where(x => x.SystemKeyPairType == systemKeyPairType);
    }
}
