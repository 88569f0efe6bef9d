namespace ApplicationCore.Entities;

public class LicenseInstallationKeyData
{
}
