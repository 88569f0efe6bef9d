namespace ApplicationCore.Entities;

public class OathOtpTokenProduct
{
}
