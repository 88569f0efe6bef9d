/*
 * Plain data for updating one token's secret bytes, token store and asset number.
 */
namespace ApplicationCore.Requests;

public class RfidTokenUpdateRequest
{
    public int TokenId { get; set; }
    public byte[] Secret { get; set; }
    public int TokenStoreId { get; set; }
    public string AssetNumber { get; set; }
}
