/*
 * Creates new tenant organisations with a complete default setup, and answers a few questions
 * about existing organisations. Both creation methods first draw a number from
 * GetNewOrganisationNo and build the organisation in memory: an admin role with a wildcard
 * permission, one admin user holding that role, an admin contact, nine default policies, a local
 * identity source and an admin console application. The whole organisation is saved in one
 * AddAsync call, and only then is a login token requested for the admin user. The hosted path
 * emails that token as a password reset link, while the on-premises path returns it to the caller.
 * The other methods query the repositories, and one of them caches its answer in memory by
 * organisation id.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Entities.Email;
using ApplicationCore.Enums;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Specifications;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;

namespace ApplicationCore.Services
{
    public class OrganisationService : IOrganisationService
    {
        private readonly IAsyncRepository<Organisation> _organisationRepository;
        /// <summary>
        /// Repository for the counter rows that GetNewOrganisationNo reads and advances to number
        /// new organisations.
        /// </summary>
        private readonly IAsyncRepository<CounterOrganisation> _asyncOrganisationCounterRepository;
        private readonly IUserAuthenticationService _userAuthenticationService;
        private readonly IEmailService _emailService;
        private readonly IConfiguration _configuration;
        private readonly IAsyncRepository<Token> _asyncTokenRepository;
        /// <summary>
        /// Memory cache shared across calls; CanManageOtherAuthenticationMethods keys its entries
        /// by organisation id.
        /// </summary>
        private readonly IMemoryCache cache;

        public OrganisationService(IAsyncRepository<Organisation> organisationRepository, 
             IAsyncRepository<CounterOrganisation> asyncOrganisationCounterRepository,
             IUserAuthenticationService userAuthenticationService, IEmailService emailService,
             IConfiguration configuration, IAsyncRepository<Token> asyncTokenRepository, IMemoryCache cache)
        {
            _organisationRepository = organisationRepository;
            _asyncOrganisationCounterRepository = asyncOrganisationCounterRepository;
            _userAuthenticationService = userAuthenticationService;
            _emailService = emailService;
            _configuration = configuration;
            _asyncTokenRepository = asyncTokenRepository;
            this.cache = cache;
        }

        /// <summary>
        /// Hosted creation. App names come from the UcAppName and CacAppName configuration keys and
        /// the final constructor flag is true. The on-premises path instead passes nulls and false
        /// here and supplies SMTP settings.
        /// </summary>
        public async Task CreateOrganisation(CreateOrganisationRequest createOrganisationRequest)
        {
            var orgNo = await GetNewOrganisationNo();
            var organisation = new Organisation(createOrganisationRequest.Name, orgNo, createOrganisationRequest.UserConsoleEnabled,
                createOrganisationRequest.ManageOtherAuthenticationMethods, createOrganisationRequest.ApplicationIconUrl,
                createOrganisationRequest.ApplicationLogoUrl, createOrganisationRequest.SafeIdQrCodeEnabled,
                createOrganisationRequest.SafeIdAppServiceEnabled, _configuration["UcAppName"], _configuration["CacAppName"],
                createOrganisationRequest.SafeIdSubdomain, true);
            var adminRole = new Role(organisation, "Admin", "Admin", true);
            // The permission and its single scope component use "*" with id 0 / "0". The
            // on-premises path uses the same values, so both kinds of organisation get an
            // identical admin grant.
            var adminRoleAdminPermission = new Permission(organisation, adminRole, "*", 0, "*", new PermissionScope
            {
                ScopeComponents = new List<ScopeComponent>()
                {
                    new ScopeComponent
                    {
                        ObjectType = "*",
                        ObjectId = "0"
                    }
                }
            });
            // Links run role to permission, user to role and organisation to user. Everything is
            // then reachable from the organisation, which is the only object passed to AddAsync.
            adminRole.Permissions = new List<Permission>() { adminRoleAdminPermission };
            var adminUser = new User(createOrganisationRequest.AdminUserFirstName, createOrganisationRequest.AdminUserLastName,
                createOrganisationRequest.AdminUserEmail, createOrganisationRequest.AdminMobileNumber, organisation);

            adminUser.Roles = new List<Role>() { adminRole };
            organisation.Users = new List<User>() { adminUser };
            organisation.Contacts = new List<Contact>() { new Contact(organisation, ContactRole.Admin, createOrganisationRequest.AdminUserFirstName, createOrganisationRequest.AdminUserLastName, createOrganisationRequest.AdminUserEmail, createOrganisationRequest.AdminMobileNumber) };
            // Nine default policies, each built with a reference back to this organisation.
            organisation.Policies.Add(OtpTokenPolicy.GetDefaultOtpTokenPolicy(organisation));
            organisation.Policies.Add(UserPasswordPolicy.GetDefaultUserPasswordPolicy(organisation));
            organisation.Policies.Add(FidoTokenPolicy.GetDefaultFidoTokenPolicy(organisation));
            organisation.Policies.Add(PushAuthenticationPolicy.GetDefaultPushAuthenticationPolicy(organisation));
            organisation.Policies.Add(RfidTokenPolicy.GetDefaultRfidTokenPolicy(organisation));
            organisation.Policies.Add(PinPolicy.GetDefaultPinPolicy(organisation));
            organisation.Policies.Add(TokenActivationPolicy.GetDefaultTokenActivationPolicy(organisation));
            organisation.Policies.Add(GridCardTokenPolicy.GetDefaultGridCardTokenPolicy(organisation));
            organisation.Policies.Add(DeviceFingerprintTokenPolicy.GetDefaultDeviceFingerprintTokenPolicy(organisation));

            organisation.IdentitySources.Add(new LocalIdentitySource("Local", organisation, true));

            organisation.Applications.Add(new Application { AdminConsoleLocalLogin = true, ApplicationName = "Admin Console", Description = "", Message = "", Organisation = organisation });

            // The save happens before the token and email steps. If it throws, no login is created
            // and no email is sent.
            await _organisationRepository.AddAsync(organisation);

            // Creates the login named "admin" for the new admin user and returns the token that is
            // placed in the reset link below.
            var token = await _userAuthenticationService.CreateLoginAndGetToken(adminUser.UserId, "admin");

            var emailMessage = new EmailMessage();
            // The token is appended to the CacUrl base and reset path as a query value, as is,
            // with no URL encoding in this code.
            var loginUrl = _configuration["CacUrl"] + "/Account/ResetPassword?token=" + token;
            emailMessage.Content = $"<!DOCTYPE html><html><p>Dear {adminUser.FirstName},</p>" +
                $"<p>We have created an account for your organisation, {organisation.Name}, in the SafeID Token Management service. We have also created a default admin user account for you so that you will be able to sign in and manage your account.</p>" +
                $"<p>The user name of the default admin account is “{"admin@" + organisation.SafeIdSubdomain + ".idservice.example"}”.</p>"+
                @"<p>Before you can sign in, please click the link below to reset the password of this account:</p><p><a href=""" + loginUrl + @""">" + "<b>Reset Password" + "</b>" + "</a></p>" +
                @"<p>If you have any questions or require assistance, please contact your account manager at Example Vendor Ltd, or our support team on <a href=""mailto:support@vendor.example"">support@vendor.example</a></p>" 
                + @"<p>Best Regards</p>"
                + @"<p>Service Team<br>Example Vendor Ltd<br>Web: <a href=""www.vendor.example"">www.vendor.example</a><br>US: 555 0100<br>UK: 555 0199</p>" + @"</html>";
            emailMessage.Subject = "SafeID Token Service";
            emailMessage.ToAddresses.Add(new EmailAddress { Address = adminUser.Email, Name = adminUser.FirstName + adminUser.LastName });
            // BCC goes to the delivery address the email service returns for the new OrgId. That
            // id is read after the save at AddAsync.
            emailMessage.BccAddresses.Add(await _emailService.GetDeliveryEmail(organisation.OrgId));

            await _emailService.Send(emailMessage, organisation.OrgId);
        }

        /// <summary>
        /// On-premises creation sends no email. It returns the admin user name and the reset token
        /// so the caller can deliver them. The organisation instead stores the SMTP server, port,
        /// SSL option, credentials and sender details from the request.
        /// </summary>
        public async Task<CreateOnPremisesOrganisationResult> CreateOnPremisesOrganisation(CreateOnPremisesOrganisationRequest createOnPremisesOrganisationRequest)
        {
            var orgNo = await GetNewOrganisationNo();
            var organisation = new Organisation(createOnPremisesOrganisationRequest.Name, orgNo, false, false, null, null, false, false, null, null,
               createOnPremisesOrganisationRequest.SafeIdSubdomain, false, createOnPremisesOrganisationRequest.SmtpServer, createOnPremisesOrganisationRequest.SmtpSslOption, createOnPremisesOrganisationRequest.SmtpServerPort,
               createOnPremisesOrganisationRequest.AnonymousLogin, createOnPremisesOrganisationRequest.SmtpUserName, createOnPremisesOrganisationRequest.SmtpPassword,
               createOnPremisesOrganisationRequest.FromEmailAddress, createOnPremisesOrganisationRequest.FromName);
            var adminRole = new Role(organisation, "Admin", "Admin", true);
            var adminRoleAdminPermission = new Permission(organisation, adminRole, "*", 0, "*", new PermissionScope
            {
                ScopeComponents = new List<ScopeComponent>()
                {
                    new ScopeComponent
                    {
                        ObjectType = "*",
                        ObjectId = "0"
                    }
                }
            });
            adminRole.Permissions = new List<Permission>() { adminRoleAdminPermission };
            var adminUser = new User(createOnPremisesOrganisationRequest.AdminUserFirstName, createOnPremisesOrganisationRequest.AdminUserLastName,
                createOnPremisesOrganisationRequest.AdminUserEmail, createOnPremisesOrganisationRequest.AdminMobileNumber, organisation);

            adminUser.Roles = new List<Role>() { adminRole};
            organisation.Users = new List<User>() { adminUser };
            organisation.Contacts = new List<Contact>() { new Contact(organisation, ContactRole.Admin, createOnPremisesOrganisationRequest.AdminUserFirstName, createOnPremisesOrganisationRequest.AdminUserLastName, createOnPremisesOrganisationRequest.AdminUserEmail, createOnPremisesOrganisationRequest.AdminMobileNumber) };
            organisation.Policies.Add(OtpTokenPolicy.GetDefaultOtpTokenPolicy(organisation));
            organisation.Policies.Add(UserPasswordPolicy.GetDefaultUserPasswordPolicy(organisation));
            organisation.Policies.Add(FidoTokenPolicy.GetDefaultFidoTokenPolicy(organisation));
            organisation.Policies.Add(PushAuthenticationPolicy.GetDefaultPushAuthenticationPolicy(organisation));
            organisation.Policies.Add(RfidTokenPolicy.GetDefaultRfidTokenPolicy(organisation));
            organisation.Policies.Add(PinPolicy.GetDefaultPinPolicy(organisation));
            organisation.Policies.Add(TokenActivationPolicy.GetDefaultTokenActivationPolicy(organisation));
            organisation.Policies.Add(GridCardTokenPolicy.GetDefaultGridCardTokenPolicy(organisation));
            organisation.Policies.Add(DeviceFingerprintTokenPolicy.GetDefaultDeviceFingerprintTokenPolicy(organisation));

            organisation.IdentitySources.Add(new LocalIdentitySource("Local", organisation,true));

            organisation.Applications.Add(new Application { AdminConsoleLocalLogin = true, ApplicationName = "Admin Console", Description = "", Message = "", Organisation = organisation });

            // Saved before the token is requested, following the same order as CreateOrganisation.
            await _organisationRepository.AddAsync(organisation);

            var result = new CreateOnPremisesOrganisationResult();
            result.AdminUserName = "admin@" + createOnPremisesOrganisationRequest.SafeIdSubdomain + ".idservice.example";
            // The token is returned in the result instead of being embedded in a link.
            result.PasswordResetToken = await _userAuthenticationService.CreateLoginAndGetToken(adminUser.UserId, "admin");

            return result;
        }

        /// <summary>
        /// Throws ArgumentException for null, empty or whitespace input, or for input containing
        /// "@" or a space character. Otherwise returns true when an organisation matches the
        /// subdomain specification.
        /// </summary>
        public async Task<bool> DoesSafeIdSubdomainExist(string safeIdSubdomain)
        {
            if (String.IsNullOrWhiteSpace(safeIdSubdomain))
                throw new ArgumentException("Subdomain cannot be null or empty!");

            // Only the literal space character is checked here. Other whitespace inside a
            // non-blank value passes to the lookup.
            if (safeIdSubdomain.Contains("@") || safeIdSubdomain.Contains(" "))
                throw new ArgumentException("Subdomain cannot contains spaces or the @ character");

            var spe = new OrganisationBySafeIdDomainSpecification(safeIdSubdomain);
            return (await _organisationRepository.SingleOrDefaultAsync(spe)) != null;
        }

        /// <summary>
        /// Counts the tokens matched by TokenByOrgIdSpecification for this id. An organisation with
        /// no tokens gives 0.
        /// </summary>
        public async Task<int> NumberOfTokensInOrganisationTokenStores(int orgId)
        {
            var spe = new TokenByOrgIdSpecification(orgId);
            return await _asyncTokenRepository.CountAsync(spe);
        }

        /// <summary>
        /// Checks cache first, then database
        /// </summary>
        public async Task<bool> CanManageOtherAuthenticationMethods(int orgId)
        {
            bool manageOtherAuthenticationMethods;
            // The key embeds the id; for orgId 42 it is "Org42ManageOtherAuthenticationMethods".
            // On a hit, the repository is not queried at all.
            if (!cache.TryGetValue($"Org{orgId}ManageOtherAuthenticationMethods", out manageOtherAuthenticationMethods))
            {
                manageOtherAuthenticationMethods = (await _organisationRepository.GetByIdAsync(orgId)).ManageOtherAuthenticationMethods;
                // Set is called without expiration options, so later reads through this method
                // return this value until the cache drops the entry.
                cache.Set($"Org{orgId}ManageOtherAuthenticationMethods", manageOtherAuthenticationMethods);
            }

            return manageOtherAuthenticationMethods;
        }

        /// <summary>
        /// Returns true for organisations with no DateCreated, or created before the fixed cutoff
        /// parsed below. Returns false for those created at or after it. Throws if the id matches
        /// no organisation.
        /// </summary>
        public async Task<bool> AllowUserToChooseUseNewApiOptionWhenCreatingAzureIds(int orgId)
        {
           var organisation = await _organisationRepository.GetByIdAsync(orgId);
            if (organisation == null)
                throw new ArgumentException("Organisation not found!");

            // For example, a null DateCreated gives true, and any creation time earlier than the
            // cutoff instant also gives true.
            return organisation.DateCreated.HasValue ? organisation.DateCreated.Value < DateTime.Parse("2024-12-05T00:00:00.000Z") : true;
        }

        /// <summary>
        /// Builds a new organisation number from a single stored counter row plus one random
        /// trailing digit, and persists both on that row.
        /// </summary>
        private async Task<int> GetNewOrganisationNo()
        {
            // A fresh Random instance is created on each call.
            var rand = new Random();
            var OrgCounterList = await _asyncOrganisationCounterRepository.ListAllAsync();
            CounterOrganisation OrgNoCounter;
            // If the table has no row yet, it is seeded at 43892921 and added. Otherwise the first
            // listed row is used.
            if (OrgCounterList.Count < 1)
            {
                OrgNoCounter = new CounterOrganisation { Counter = 43892921 };
                // The newly added row is updated again below with the incremented counter, so it
                // never keeps the seed value.
                await _asyncOrganisationCounterRepository.AddAsync(OrgNoCounter);
            }
            else
            {
                OrgNoCounter = OrgCounterList[0];
            }

            // Worked example: the seed 43892921 becomes 43892922. rand.Next(0, 9) yields 0 to 8
            // because its upper bound is exclusive, so a 4 gives the string "438929224". That
            // string is parsed into the number 438929224.
            OrgNoCounter.Counter = OrgNoCounter.Counter + 1;
            OrgNoCounter.Organisation = int.Parse(OrgNoCounter.Counter.ToString() + rand.Next(0, 9).ToString());
            // Stores both the advanced counter and the generated number. The next call then starts
            // from the new counter value.
            await _asyncOrganisationCounterRepository.UpdateAsync(OrgNoCounter);
            return OrgNoCounter.Organisation;
        }
    }
}
