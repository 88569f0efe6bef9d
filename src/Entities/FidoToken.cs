/*
 * A token for a FIDO key that adds no members; its constructor passes the serial number,
 * assignment state, condition and asset number on to Token.
 */
namespace ApplicationCore.Entities;

public class FidoToken : Token
{
    protected FidoToken()
    {
    }

    public FidoToken(int tokenProductId, int tokenStoreId, string serialNumber, byte[] secret, int orgId,
        bool assigned, int tokenConditionId, string assetNumber)
        : base(tokenProductId, tokenStoreId, serialNumber, orgId, assigned, tokenConditionId, assetNumber)
    {
    }
}
