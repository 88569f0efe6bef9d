/*
 * One token entry with its owner's UPN and UUID, hardware details and a TimeInterval held as an
 * int.
 */
namespace ApplicationCore.Entities;

public class AzureDownloadToken
{
    public string DisplayName { get; set; }

    public bool Enabled { get; set; }

    public string Upn { get; set; }

    public string SerialNumber { get; set; }

    public string Model { get; set; }

    public string Manufacturer { get; set; }

    public int TimeInterval { get; set; }

    public string UserUuid { get; set; }
}
