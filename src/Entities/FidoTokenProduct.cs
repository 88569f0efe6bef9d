/*
 * A token product whose type is set to FidoToken when it is constructed.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

public class FidoTokenProduct : TokenProduct
{
    public FidoTokenProduct()
    {
        TokenProductType = TokenProductType.FidoToken;
    }
}
