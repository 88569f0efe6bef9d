/*
 * Looks up token products by manufacturer, product and model code, ignoring letter case by
 * lowering both sides of each comparison.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications
{
    public class TokenProductByMaCoAndPrCoAndMoCoSpecification : Specification<TokenProduct>
    {
        public TokenProductByMaCoAndPrCoAndMoCoSpecification(string manufacturerCode, string productCode, string modelCode)
        {
            // For example, the argument "Ab1" matches a stored "AB1".
            Query.Where(i => i.ManufacturerCode.ToLower() == manufacturerCode.ToLower() && i.ProductCode.ToLower() == productCode.ToLower() && i.ModelCode.ToLower() == modelCode.ToLower());
        }
    }
}
