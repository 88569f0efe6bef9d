namespace ApplicationCore.Entities;

public class DeviceFingerprintTokenPolicy
{
}
