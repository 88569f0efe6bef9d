using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class TokenProductBySkuStringSpecification : Specification<TokenProduct>
    {
        /// <summary>
        /// The SKU string is "manufacturer/model/product" in codes, matched ignoring case like
        /// TokenProductByMaCoAndPrCoAndMoCoSpecification. A string without three parts throws.
        /// </summary>
        public TokenProductBySkuStringSpecification(string skuString)
        {
            var parts = skuString.Split("/");
            if (parts.Length != 3)
            {
                throw new ArgumentException("Manufacturer And Sku String malformed");
            }

            var manufacturerCode = parts[0].ToLower();
            var modelCode = parts[1].ToLower();
            var productCode = parts[2].ToLower();

            Query.Where(i => i.ManufacturerCode.ToLower() == manufacturerCode && i.ModelCode.ToLower() == modelCode && i.ProductCode.ToLower() == productCode);
        }
    }
}
