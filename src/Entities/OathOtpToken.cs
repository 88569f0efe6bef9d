namespace ApplicationCore.Entities;

public class OathOtpToken
{
}
