namespace ApplicationCore.Entities;

public class LicenseKeyData
{
}
