namespace ApplicationCore.Entities;

public class OrganisationLicenseSummary
{
}
