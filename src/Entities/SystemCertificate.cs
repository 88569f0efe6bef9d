namespace ApplicationCore.Entities;

public class SystemCertificate
{
}
