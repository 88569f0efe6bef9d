/*
 * Unpaged twin of the paginated token product filter with identical criteria. Both can be run with
 * the same arguments to get one page and the full set of matches.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class TokenProductFilterSpecification : Specification<TokenProduct>
    {
        public TokenProductFilterSpecification(string displayName, string manufacturerName, string manufacturerCode, string modelName, string modelCode, string productName, string productCode, string version)
        {
            // Blank arguments drop their clause, and supplied values must equal the stored field
            // exactly, so version "2" does not match "2.0".
            Query.Where(i => (string.IsNullOrWhiteSpace(displayName) || i.DisplayName == displayName) &&
                             (string.IsNullOrWhiteSpace(manufacturerName) || i.ManufacturerName == manufacturerName) &&
                             (string.IsNullOrWhiteSpace(manufacturerCode) || i.ManufacturerCode == manufacturerCode) &&
                             (string.IsNullOrWhiteSpace(modelName) || i.ModelName == modelName) &&
                             (string.IsNullOrWhiteSpace(modelCode) || i.ModelCode == modelCode) &&
                             (string.IsNullOrWhiteSpace(productName) || i.ProductName == productName) &&
                             (string.IsNullOrWhiteSpace(productCode) || i.ProductCode == productCode) &&
                             (string.IsNullOrWhiteSpace(version) || i.Version == version)
                 );
        }
    }
}
