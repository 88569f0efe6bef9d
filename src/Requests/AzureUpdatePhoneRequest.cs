/*
 * Body that carries a phone number and its type for an Azure phone update.
 */
namespace ApplicationCore.Requests;

public class AzureUpdatePhoneRequest
{
    public string PhoneNumber { get; set; }
    public string PhoneType { get; set; }
}
