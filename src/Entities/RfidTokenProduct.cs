using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

public class RfidTokenProduct : TokenProduct
{
    /// <summary>
    /// The type is fixed here, so every instance reports RfidToken.
    /// </summary>
    public RfidTokenProduct()
    {
        TokenProductType = TokenProductType.RfidToken;
    }
}
