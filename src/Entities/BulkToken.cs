/*
 * One row of bulk token input linking a user, by UPN and UUID, to a token product, serial number
 * and codes. TokenId is nullable, so a row may carry no token id.
 */
namespace ApplicationCore.Entities;

public class BulkToken
{
    public string Upn { get; set; }

    public string UUID { get; set; }

    public int TokenProductId { get; set; }

    public string SerialNumber { get; set; }

    public string ManufacturerCode { get; set; }

    public string ProductCode { get; set; }

    public string ModelCode { get; set; }

    public string AssetNumber { get; set; }

    public int? TokenId { get; set; }
}
