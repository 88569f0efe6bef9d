using System.Globalization;
using System.Xml;

namespace ApplicationCore.Entities;

/// <summary>
/// The values read from the verified and decrypted XML document of a licence installation key
/// (root element "licence").
/// </summary>
public class LicenseInstallationKeyData
{
    public LicenseInstallationKeyData(XmlDocument licDoc)
    {
        LicenseKey = licDoc.SelectSingleNode("/licence/licKey").InnerText;
        SystemId = licDoc.SelectSingleNode("/licence/systemId").InnerText;
        MachineId = licDoc.SelectSingleNode("/licence/machineId").InnerText;
        TokenLimit = int.Parse(licDoc.SelectSingleNode("/licence/tokenLimit").InnerText, CultureInfo.InvariantCulture);
        LicExpDate = DateTime.Parse(licDoc.SelectSingleNode("/licence/licExpDate").InnerText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        InsExpDate = DateTime.Parse(licDoc.SelectSingleNode("/licence/insExpDate").InnerText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
    }

    public string LicenseKey { get; set; }
    public string SystemId { get; set; }
    public string MachineId { get; set; }
    public int TokenLimit { get; set; }

    /// <summary>
    /// When the licence expires (UTC).
    /// </summary>
    public DateTime LicExpDate { get; set; }

    /// <summary>
    /// Until when the installation key may be installed (UTC).
    /// </summary>
    public DateTime InsExpDate { get; set; }
}
