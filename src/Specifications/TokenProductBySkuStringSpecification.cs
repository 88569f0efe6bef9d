/*
 * Turns one slash-separated SKU string into the three codes that the base specification filters
 * token products by.
 */
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class TokenProductBySkuStringSpecification : TokenProductByMaCoAndPrCoAndMoCoSpecification
    {
        /// <summary>
        /// The SKU string is "manufacturer/model/product" in codes. A string without three parts
        /// throws.
        /// </summary>
        public TokenProductBySkuStringSpecification(string skuString)
            : base(SkuPart(skuString, 0), SkuPart(skuString, 2), SkuPart(skuString, 1))
        {
        }

        /// <summary>
        /// Splits the string again for each base argument, so "a/b/c" passes "a", "c", "b" in that
        /// order. "a/b" or "a/b/c/d" throws, while "a//c" passes an empty part.
        /// </summary>
        private static string SkuPart(string skuString, int index)
        {
            var parts = skuString.Split("/");
            if (parts.Length != 3)
            {
                throw new ArgumentException("Manufacturer And Sku String malformed");
            }

            return parts[index];
        }
    }
}
