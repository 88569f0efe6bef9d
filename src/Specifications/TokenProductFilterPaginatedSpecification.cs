/*
 * Builds a paged token product search over eight text criteria, each optional. Every supplied
 * criterion must match exactly. Unlike the token filters, matching here uses equality rather than
 * substring search.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class TokenProductFilterPaginatedSpecification : Specification<TokenProduct>
    {
        public TokenProductFilterPaginatedSpecification(int skip, int take, string displayName, string manufacturerName, string manufacturerCode, string modelName, string modelCode, string productName, string productCode, string version)
        {
            // Each clause short-circuits when its argument is null, empty or whitespace. Passing
            // only manufacturerCode "X1" returns products with exactly that code. Passing all
            // blanks returns every product, paged by skip and take.
            Query.Where(i => (string.IsNullOrWhiteSpace(displayName) || i.DisplayName == displayName) &&
                             (string.IsNullOrWhiteSpace(manufacturerName) || i.ManufacturerName == manufacturerName) &&
                             (string.IsNullOrWhiteSpace(manufacturerCode) || i.ManufacturerCode == manufacturerCode) &&
                             (string.IsNullOrWhiteSpace(modelName) || i.ModelName == modelName) &&
                             (string.IsNullOrWhiteSpace(modelCode) || i.ModelCode == modelCode) &&
                             (string.IsNullOrWhiteSpace(productName) || i.ProductName == productName) &&
                             (string.IsNullOrWhiteSpace(productCode) || i.ProductCode == productCode) &&
                             (string.IsNullOrWhiteSpace(version) || i.Version == version)
                 ).Skip(skip).Take(take);
        }
    }
}
