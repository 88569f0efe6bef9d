/*
 * Finds tokens by exact product id and serial number, with assignments loaded. No store or
 * organisation is checked, and the class is internal, so only this assembly can use it.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications
{
    internal class TokenWithAssignmentsBySerialNumberAndProductIdSpecification : Specification<Token>
    {
        public TokenWithAssignmentsBySerialNumberAndProductIdSpecification(int tokenProductId, string serialNumber)
        {
            Query.Include(x => x.TokenAssignments)
                 .Where(x => x.TokenProductId == tokenProductId && x.SerialNumber == serialNumber);
        }
    }
}
