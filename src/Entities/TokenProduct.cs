using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

/// <summary>
/// A make and model of token. Each subclass sets its own TokenProductType.
/// </summary>
public class TokenProduct
{
    public int TokenProductId { get; set; }

    public TokenProductType TokenProductType { get; set; }

    public string DisplayName { get; set; }

    public string ManufacturerName { get; set; }

    public string ManufacturerCode { get; set; }

    public string ProductName { get; set; }

    public string ProductCode { get; set; }

    public string ModelName { get; set; }

    public string ModelCode { get; set; }

    public string Version { get; set; }

    /// <summary>
    /// Matches the serial numbers of this product; null or blank matches none.
    /// </summary>
    public string SerialNumberRegEx { get; set; }
}
