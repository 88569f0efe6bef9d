namespace ApplicationCore.Entities;

public class OrganisationCertificate
{
}
