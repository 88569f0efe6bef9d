/*
 * Resolves an AuthenticationUser from one of three inputs: an email-style identifier or SAM
 * account name scoped to an application's domains, an Entra tenant and object id, or a numeric
 * local user id. UserLookup finds the application's domains, loads the identity sources bound to
 * each domain and asks the matching provider service (Azure AD, Okta or SalesForce) for the user,
 * stopping at the first hit. The Okta, SalesForce, Entra and local paths build the
 * AuthenticationUser here and fill a missing FirstName or LastName with "NO DATA". A missing
 * domain, source or user yields null.
 */
using ApplicationCore.Entities;
using ApplicationCore.Exceptions;
using ApplicationCore.Interfaces;
using ApplicationCore.Results;
using ApplicationCore.Specifications;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ApplicationCore.Services
{
    public class UserLookupService : IUserLookupService
    {
        private readonly IAsyncRepository<Application> _asyncApplicationRepository;
        private readonly IAsyncRepository<IdentitySource> _asyncIdentitySourceRepository;
        private readonly IAzureADService _azureADService;
        private readonly IOktaService _oktaService;
        private readonly ISalesForceService _salesForceService;
        /// <summary>
        /// Kept apart from the general identity-source repository so EamUserLookup can query Azure
        /// AD sources by org and tenant.
        /// </summary>
        private readonly IAsyncRepository<AzureAdIdentitySource> _asyncAzureAdIdentitySourceRepository;
        private readonly IAsyncRepository<User> _asyncUserRepository;

        public UserLookupService(
            IAsyncRepository<Application> asyncApplicationRepository,
            IAsyncRepository<IdentitySource> asyncIdentitySourceRepository,
            IAzureADService azureADService,
            IOktaService oktaService,
            ISalesForceService salesForceService,
            IAsyncRepository<AzureAdIdentitySource> asyncAzureAdIdentitySourceRepository,
            IAsyncRepository<User> asyncUserRepository
        )
        {
            _asyncApplicationRepository = asyncApplicationRepository;
            _asyncIdentitySourceRepository = asyncIdentitySourceRepository;
            _azureADService = azureADService;
            _oktaService = oktaService;
            _salesForceService = salesForceService;
            _asyncAzureAdIdentitySourceRepository = asyncAzureAdIdentitySourceRepository;
            _asyncUserRepository = asyncUserRepository;
        }

        /// <summary>
        /// Resolves the user behind a sign-in identifier for the given application. An identifier
        /// with '@' is matched by its domain part to one of the application's domains and looked up
        /// through that domain's identity sources. One without '@' is treated as an on-premises SAM
        /// account name and searched in Azure AD sources across all the application's domains. The
        /// first source that returns a user wins, and null means no match.
        /// </summary>
        public async Task<AuthenticationUser> UserLookup(int applicationId, string identifier, List<ServiceProviderAttribute> serviceProviderAttributes)
        {
            AuthenticationUser authenticationUser = null;

            // Domains must be loaded by this specification, because both branches below read
            // application.Domains.
            var application = await _asyncApplicationRepository.SingleAsync(new ApplicationWithDomainsSpecification(applicationId));

            if (identifier.Contains('@'))
            {
                var domain = application.Domains.FirstOrDefault(x => x.FQDN.Trim().ToLower() == identifier.Split("@")[1].Trim().ToLower());
                if (domain == null)
                {
                    // An unknown domain ends the lookup before any identity source or provider is
                    // queried.
                    return null;
                }

                var identitySources = await _asyncIdentitySourceRepository.ListAsync(new IdentitySourceByDomainIdSpecification(domain.DomainId));
                foreach (var identitySource in identitySources)
                {
                    // Dispatch is on the runtime type of each identity source, and sources are
                    // tried in the order the repository lists them.
                    switch (identitySource)
                    {
                        case AzureAdIdentitySource azureAdIdentitySource:
                            // Mapping, including the requested service provider attributes, is
                            // done inside the Azure AD service. A null result lets the loop try
                            // the next source.
                            authenticationUser = await _azureADService.GetAuthenticationUser(azureAdIdentitySource, identifier, serviceProviderAttributes);
                            break;
                        case OktaIdentitySource oktaIdentitySource:
                            {
                                var oktaUser = await _oktaService.GetOktaUserByLogin(oktaIdentitySource, identifier);
                                if (oktaUser != null)
                                {
                                    // DisplayName puts "NO DATA" in place of a missing first name
                                    // but concatenates a null last name as empty, so FirstName
                                    // null and LastName "Smith" gives "NO DATA Smith". OrgId comes
                                    // from the Okta user itself, not from the identity source.
                                    authenticationUser = new AuthenticationUser
                                    {
                                        DisplayName = (oktaUser.Profile.FirstName ?? "NO DATA") + " " + oktaUser.Profile.LastName,
                                        Email = oktaUser.Profile.Email,
                                        IdentitySourceId = oktaIdentitySource.IdentitySourceId,
                                        Upn = oktaUser.Profile.Login,
                                        Uuid = oktaUser.Id,
                                        OrgId = oktaUser.OrgId,
                                        IdentitySourceType = Enums.IdentitySourceType.Okta,
                                        FirstName=oktaUser.Profile.FirstName?? "NO DATA",
                                        LastName=oktaUser.Profile.LastName?? "NO DATA"
                                    };
                                }
                                break;
                            }
                        case SalesForceIdentitySource salesForceIdentitySource:
                            {
                                SalesForceUserLookupResult salesForceUserLookupResult = await _salesForceService.GetSalesForceUserByUsername(salesForceIdentitySource, identifier);

                                if (salesForceUserLookupResult.SalesForceUser != null)
                                {
                                    // Unlike the Okta case, OrgId is taken from the SalesForce
                                    // identity source, and Upn is the SalesForce username.
                                    authenticationUser = new AuthenticationUser
                                    {
                                        DisplayName = (salesForceUserLookupResult.SalesForceUser.FirstName ?? "NO DATA") + " " + salesForceUserLookupResult.SalesForceUser.LastName,
                                        Email = salesForceUserLookupResult.SalesForceUser.Email,
                                        IdentitySourceId = salesForceIdentitySource.IdentitySourceId,
                                        Upn = salesForceUserLookupResult.SalesForceUser.Username,
                                        Uuid = salesForceUserLookupResult.SalesForceUser.Id,
                                        OrgId = salesForceIdentitySource.OrgId,
                                        IdentitySourceType = Enums.IdentitySourceType.SalesForce,
                                        FirstName = salesForceUserLookupResult.SalesForceUser.FirstName ?? "NO DATA",
                                        LastName = salesForceUserLookupResult.SalesForceUser.LastName ?? "NO DATA"
                                    };
                                }
                            break;
                            }
                        default:
                            // A source of any other type aborts the whole lookup, but only when it
                            // is reached. If an earlier source already matched, the loop has
                            // broken out first.
                            throw new NotImplementedException();
                    }

                    // Stops at the first match so a later source cannot overwrite the result.
                    // authenticationUser is reassigned on every iteration, including to null.
                    if (authenticationUser != null)
                        break;
                }
            }
            else
            {
                // Without '@' every domain of the application is searched in order, and only Azure
                // AD sources are consulted. Sources of other types are skipped here rather than
                // throwing as in the '@' branch.
                foreach (var domain in application.Domains)
                {
                    var identitySources = await _asyncIdentitySourceRepository.ListAsync(new IdentitySourceByDomainIdSpecification(domain.DomainId));
                    foreach (var identitySource in identitySources)
                    {
                        if (identitySource is AzureAdIdentitySource azureAdIdentitySource)
                        {
                            authenticationUser = await _azureADService.GetAuthenticationUserByOnPremisesSamAccountName(azureAdIdentitySource, identifier, serviceProviderAttributes);
                        }
                        if (authenticationUser != null)
                            break;

                    }

                    // Breaks the outer domain loop too, so the first match across all domains is
                    // returned.
                    if (authenticationUser != null)
                        break;
                }
            }

            return authenticationUser;
        }

        /// <summary>
        /// Looks up an Entra user by tenant and object id within an organisation, then accepts them
        /// only if their UPN's domain belongs to the application. Returns null when no Azure AD
        /// source matches the org and tenant, when the user isn't found, or when the UPN domain
        /// isn't one of the application's domains.
        /// </summary>
        public async Task<AuthenticationUser> EamUserLookup(int applicationId, int orgId, string tenantId, string oid)
        {
            AuthenticationUser authenticationUser = null;

            var entry = await _asyncAzureAdIdentitySourceRepository.FirstOrDefaultAsync(new AzureIdentitySourceByOrgIdAndTenantIdSpecification(orgId, tenantId));
            if (entry == null)
            {
                return null;
            }

            var azureUser = await _azureADService.GetUserFromAzureByIdV2(entry, oid);

            if (azureUser != null)
            {
                var application = await _asyncApplicationRepository.SingleAsync(new ApplicationWithDomainsSpecification(applicationId));
                // Applies the same rule as UserLookup: the UPN part after the first '@', trimmed
                // and lowercased, must equal a trimmed, lowercased FQDN.
                var domain = application.Domains.FirstOrDefault(x => x.FQDN.Trim().ToLower() == azureUser.Upn.Split("@")[1].Trim().ToLower());
                if (domain == null)
                {
                    return null;
                }

                // Built only after the domain check passes. The user fields come from the Azure
                // user, while IdentitySourceId and OrgId come from the matched source entry.
                authenticationUser = new AuthenticationUser
                {
                    DisplayName = azureUser.DisplayName,
                    Email = azureUser.Mail,
                    IdentitySourceId = entry.IdentitySourceId,
                    Upn = azureUser.Upn,
                    Uuid = azureUser.Id,
                    OrgId = entry.OrgId,
                    IdentitySourceType = Enums.IdentitySourceType.Entra,
                    FirstName = azureUser.GivenName ?? "NO DATA",
                    LastName = azureUser.Surname ?? "NO DATA"
                };
            }

            return authenticationUser;
        }

        /// <summary>
        /// Resolves a local user for the admin console from a numeric user id. int.Parse throws
        /// FormatException for text such as "abc" and OverflowException for values beyond the Int32
        /// range.
        /// </summary>
        public async Task<AuthenticationUser> AdminConsoleUserLookup(string identifier)
        {
            AuthenticationUser authenticationUser = null;
            var user = await _asyncUserRepository.GetByIdAsync(int.Parse(identifier));
            if (user != null)
            {
                // A user is returned only if their organisation has a local identity source;
                // otherwise the result stays null even though the user exists.
                var identitySource = await _asyncIdentitySourceRepository.FirstOrDefaultAsync(new LocalIdentitySourceByOrgIdSpecification(user.OrgId));

                if (identitySource != null)
                {
                    // DisplayName falls back to first plus last name when it is blank or
                    // whitespace. Uuid is the internal user id rendered as a string.
                    authenticationUser = new AuthenticationUser
                    {
                        DisplayName = string.IsNullOrWhiteSpace(user.DisplayName) ? user.FirstName + " " + user.LastName : user.DisplayName,
                        Email = user.Email,
                        IdentitySourceId = identitySource.IdentitySourceId,
                        Upn = user.UserName,
                        Uuid = user.UserId.ToString(),
                        OrgId = user.OrgId,
                        IdentitySourceType = Enums.IdentitySourceType.Local,
                        FirstName = user.FirstName ?? "NO DATA",
                        LastName = user.LastName ?? "NO DATA"
                    };
                }
            }
            return authenticationUser;
        }
    }
}
