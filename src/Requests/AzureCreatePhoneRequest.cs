/*
 * A plain pair of phone number and phone type, with no RequestBase fields.
 */
namespace ApplicationCore.Requests
{
    public class AzureCreatePhoneRequest
    {
        public string PhoneNumber { get; set; }
        public string PhoneType { get; set; }
    }
}
