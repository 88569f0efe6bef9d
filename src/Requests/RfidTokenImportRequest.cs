/*
 * Carries one RFID token import into a token store for an org, with product id, serial number and
 * uid.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class RfidTokenImportRequest : RequestBase
{
    /// <summary>
    /// Passes null as the requester's user id, so only the name records who asked.
    /// </summary>
    public RfidTokenImportRequest(ServiceType serviceType, string nameOfUserMakingRequest) 
        : base(serviceType, nameOfUserMakingRequest, null)
    {
    }

    public int OrgId { get; set; }
    public int TokenStoreId { get; set; }
    public int TokenProductId { get; set; }
    public string SerialNumber { get; set; }
    public string Uid { get; set; }
}
