namespace ApplicationCore.Entities;

public class DeviceFingerprintToken
{
}
