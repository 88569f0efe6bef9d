/*
 * Returns the GUID string that identifies a created service provider.
 */
namespace ApplicationCore.Results;

public class CreateServiceProviderResult
{
    public string ServiceProviderGuid { get; set; }
}
