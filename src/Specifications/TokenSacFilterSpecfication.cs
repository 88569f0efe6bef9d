/*
 * Unpaged counterpart of the paged Sac token filter. It returns organisation tokens, where a blank
 * serial matches all and any other serial is matched as a substring.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications
{
    public class TokenSacFilterSpecfication : Specification<Token>
    {
        public TokenSacFilterSpecfication(int orgId, string serialNumber)
        {
            Query.Where(x => x.TokenStore.OrgId == orgId && (string.IsNullOrWhiteSpace(serialNumber) || x.SerialNumber.Contains(serialNumber)));
        }
    }
}
