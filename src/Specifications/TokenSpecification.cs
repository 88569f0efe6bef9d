/*
 * Matches a token by org and serial number, with manufacturer, product and model each applied only
 * when supplied.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;


namespace ApplicationCore.Specifications
{
    public class TokenSpecification : Specification<Token>
    {
        public TokenSpecification(int orgId, string serialNumber, string? manufacturerName = null, string? productName = null, string? modelName = null)
        {
            // The org is read through TokenStore, not the token's own OrgId; a null optional
            // argument makes its clause true, so setting only modelName filters on model alone.
            Query.Where(x => x.TokenStore.OrgId == orgId && x.SerialNumber == serialNumber && 
                 (manufacturerName == null || x.TokenProduct.ManufacturerName == manufacturerName) &&
                 (productName == null || x.TokenProduct.ProductName == productName) &&
                 (modelName == null || x.TokenProduct.ModelName == modelName));
        }
    }
}
