using ApplicationCore.Entities;

namespace ApplicationCore.Interfaces;

/// <summary>
/// Service that handles all logic for token products
/// </summary>
public interface ITokenProductService
{
    /// <summary>
    /// Stores a new token product.
    /// </summary>
    Task CreateTokenProduct(TokenProduct tokenProduct);

    /// <summary>
    /// Returns the product as its OATH OTP type.
    /// </summary>
    Task<OathOtpTokenProduct> GetOathTokenProductById(int tokenProductId);
}
