namespace ApplicationCore.Entities;

public class RfidToken : Token
{
    protected RfidToken()
    {
    }

    public RfidToken(int tokenProductId, int tokenStoreId, string serialNumber, byte[] uid, int orgId,
        int tokenConditionId)
        : base(tokenProductId, tokenStoreId, serialNumber, orgId, false, tokenConditionId, null)
    {
        Uid = uid;
    }

    /// <summary>
    /// The card's UID, which serves as its secret.
    /// </summary>
    public byte[] Uid { get; set; }
}
