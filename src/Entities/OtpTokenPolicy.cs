namespace ApplicationCore.Entities;

public class OtpTokenPolicy
{
}
