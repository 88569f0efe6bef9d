/*
 * One token as listed per user, with its hardware details, owner UPN and verification code.
 */
namespace ApplicationCore.Entities;

public class AzureToken
{
    /// <summary>
    /// EnableAction and EnabledImg are public fields, not properties, and every new instance starts
    /// with these fixed values.
    /// </summary>
    public string EnableAction = "Activate";
    public string EnabledImg = "https://iam.hosting.portal.azure.net/iam/Content/Images/Directories/directoryDeletionRequirementMet.svg";

    public string DisplayName { get; set; }

    public bool Enabled { get; set; }

    public string Manufacturer { get; set; }

    public string Model { get; set; }

    public string OathId { get; set; }

    public string ObjectId { get; set; }

    public string SerialNumber { get; set; }

    public int TimeInterval { get; set; }

    public string Upn { get; set; }

    public string VerificationCode { get; set; }
}
