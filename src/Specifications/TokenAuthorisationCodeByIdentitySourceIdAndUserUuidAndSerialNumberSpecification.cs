/*
 * Selects authorisation codes that match one identity source, user UUID and serial number
 * together; unlike the assignment lookups, UUID and serial use plain equality without
 * lower-casing.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class TokenAuthorisationCodeByIdentitySourceIdAndUserUuidAndSerialNumberSpecification : Specification<TokenAuthorisationCode>
    {
        public TokenAuthorisationCodeByIdentitySourceIdAndUserUuidAndSerialNumberSpecification(int identitySourceId, string userUuid, string serialNumber)
        {
            Query.Where(x => x.IdentitySourceId == identitySourceId && x.UserUuid == userUuid && x.SerialNumber == serialNumber);
        }
    }
}
