/*
 * Fields for updating an OATH token: its secret bytes, time skew or counter, token store id and
 * asset number.
 */
namespace ApplicationCore.Requests;

public class OathOtpTokenUpdateRequest
{
    public int TokenId { get; set; }
    public byte[] Secret { get; set; }
    
    public int TimeSkewOrCounter { get; set; }
    
    public int TokenStoreId { get; set; }
    
    public string AssetNumber { get; set; }
}
