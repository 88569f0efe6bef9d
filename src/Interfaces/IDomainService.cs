/*
 * Checks whether an fqdn already exists, and assigns an application to a domain, returning an
 * AssignApplicationDomainResult.
 */
using ApplicationCore.Entities;
using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace ApplicationCore.Interfaces;

public interface IDomainService
{
    Task<bool> DoesFqdnExist(string fqdn);
    Task<AssignApplicationDomainResult> AssignApplication(AssignApplicationDomainRequest request);
}
