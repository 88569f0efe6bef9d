/*
 * Grid card token product; the constructor always sets TokenProductType to GridCardToken.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

public class GridCardTokenProduct : TokenProduct
{
    public GridCardTokenProduct()
    {
        TokenProductType = TokenProductType.GridCardToken;
    }
}
