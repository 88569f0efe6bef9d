/*
 * Selects an org's contacts that have the given role and whose alert flag equals the argument.
 */
using ApplicationCore.Enums;

using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class ContactByOrgIdAndRoleAndRecieveAlertsSpecification : Specification<Contact>
{
    public ContactByOrgIdAndRoleAndRecieveAlertsSpecification(int orgId, ContactRole contactRole, bool receiveSystemAlerts)
    {
        _ = Query
            .Where(x => x.OrgId == orgId && x.ContactRole == contactRole && x.RecieveSystemAlerts == receiveSystemAlerts);
    }
}
