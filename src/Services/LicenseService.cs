/*
 * Manages product licenses for organisations. It installs signed, encrypted license installation
 * keys, either online through a remote registration endpoint or offline from a pasted code, and
 * stores them as License rows. From those rows it derives token limits, activity-log retention
 * days, expiry warnings and per-user MFA license assignments. Methods that judge a stored license
 * decode it with GetLicenseInstallationKeyDataFromEncryptedBase64String, which checks the RSA
 * signature and RC4-decrypts an XML payload, and usually also with
 * GetLicenseKeyDataFromLicenseKey, which unpacks the type and limit held in the key. A license
 * counts only when its embedded system id matches the machine id resolved for it: the local device
 * id from GetMachineId, or the organisation's stored CacAppName or UcAppName when the caller asks
 * for it. Assignment policies decide which licenses a user may draw on, and
 * DoesUserHaveAValidMfaLicense turns that decision into assignment rows.
 */
using DeviceId;
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Entities.Email;
using ApplicationCore.Enums;
using ApplicationCore.Exceptions;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Specifications;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.X509;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.XPath;

namespace ApplicationCore.Services
{
    public partial class LicenseService : ILicenseService
    {
        /// <summary>
        /// Days of activity log retention granted without any extra-retention license. It is set
        /// once in the constructor and added to the extra days that an activity-log-retention
        /// license provides.
        /// </summary>
        private readonly int FreeDaysOfActivityLogRetention;
        private readonly IAsyncRepository<Token> _asyncTokenRepository;
        private readonly IAsyncRepository<License> _asyncLicenseRepository;
        private readonly IAsyncRepository<Organisation> _asyncOrganisationRepository;
        private readonly IEmailService _emailService;
        private readonly IAsyncRepository<TokenAssignment> _asyncTokenAssignmentRepository;
        private readonly IAsyncRepository<UserMfaLicenseAssignment> _asyncUserMfaLicenseAssignmentRepository;
        private readonly IAsyncRepository<IdentitySource> _asyncIdentitySourceRepository;
        private readonly IAzureADService _azureADService;
        private readonly ISalesForceService _salesForceService;
        private readonly IOktaService _oktaService;
        private readonly IAsyncRepository<ApplicationCore.Entities.Application> _asyncApplicationRepository;
        private readonly IAsyncRepository<LicenseAssignmentPolicy> _asyncLicenseAssignmentPolicyRepository;

        /// <summary>
        /// Embedded X.509 certificate bytes. DoRSAEncrypt reads them through X509Certificate2 and
        /// VerifySignature through the BouncyCastle parser, so request encryption and signature
        /// checking use the same public key.
        /// </summary>
        private byte[] X509CertificateByteArray = Encoding.ASCII.GetBytes("X509_CERTIFICATE_PLACEHOLDER");

        public LicenseService(IAsyncRepository<License> asyncLicenseRepository,
            IAsyncRepository<Token> asyncTokenRepository,
            IAsyncRepository<Organisation> asyncOrganisationRepository,
            IEmailService emailService,
            IAsyncRepository<TokenAssignment> asyncTokenAssignmentRepository,
            IAsyncRepository<UserMfaLicenseAssignment> asyncUserMfaLicenseAssignmentRepository,
            IAsyncRepository<IdentitySource> asyncIdentitySourceRepository,
            IAzureADService azureADService,
            ISalesForceService salesForceService,
            IOktaService oktaService,
            IAsyncRepository<ApplicationCore.Entities.Application> asyncApplicationRepository,
            IAsyncRepository<LicenseAssignmentPolicy> asyncLicenseAssignmentPolicyRepository)
        {
            _asyncLicenseRepository = asyncLicenseRepository;
            _asyncTokenRepository = asyncTokenRepository;
            _asyncOrganisationRepository = asyncOrganisationRepository;
            _emailService = emailService;
            // Gives 1 day when the WEBSITE_SITE_NAME environment variable holds a non-empty value
            // and 999 days otherwise. The variable is read once per service instance.
            FreeDaysOfActivityLogRetention = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME")) ? 1 : 999;
            _asyncTokenAssignmentRepository = asyncTokenAssignmentRepository;
            _asyncUserMfaLicenseAssignmentRepository = asyncUserMfaLicenseAssignmentRepository;
            _asyncIdentitySourceRepository = asyncIdentitySourceRepository;
            _azureADService = azureADService;
            _salesForceService = salesForceService;
            _oktaService = oktaService;
            _asyncApplicationRepository = asyncApplicationRepository;
            _asyncLicenseAssignmentPolicyRepository = asyncLicenseAssignmentPolicyRepository;
        }

        /// <summary>
        /// Online install. It validates the license key and builds an encrypted request code (LIRC)
        /// for the resolved machine id. It then posts the code to the licensing server and, if the
        /// server answers OK, stores the returned installation key through AddLicenseToDatabase.
        /// Apart from the permission check, every failure is reported in the result rather than
        /// thrown.
        /// </summary>
        public async Task<OnlineLicenseInstallResult> InstallLicense(OnlineLicenseInstallRequest licenseInstallRequest)
        {
            //Auth
            if (!PermissionsHelper.CanUserCreateTopLevelResourceOrInstallLicense(licenseInstallRequest.PermissionsClaimValue, licenseInstallRequest.OrgId, "LIC"))
            {
                // This is thrown before the try block, so an unauthorised caller gets an exception
                // rather than a failed result.
                throw new AuthorizationException("You are not authorized to install licenses");
            }

            // Declared outside the try so that the HttpRequestException handler can return the
            // code it has already built for manual registration.
            string lirc = null;
            Organisation organisation = await _asyncOrganisationRepository.GetByIdAsync(licenseInstallRequest.OrgId);
            OnlineLicenseInstallResult result = new OnlineLicenseInstallResult();

            try
            {

                // Blank keys are rejected here. Decoding one would give an empty byte array and
                // fail on the fixed byte reads in GetLicenseKeyDataFromLicenseKey.
                if (string.IsNullOrWhiteSpace(licenseInstallRequest.LicenseKey))
                    throw new ArgumentException("License key cannot be empty!");

                // Decrypts the key itself to read its type. A key with non-hex characters throws
                // FormatException, which ends up in the generic handler below.
                var licenseKeyData = GetLicenseKeyDataFromLicenseKey(licenseInstallRequest.LicenseKey);


                // Only these four types can be installed. Any other decoded type value ends the
                // install with this message through the ArgumentException handler.
                if (licenseKeyData.LicenseType != LicenseType.CustomerAdministrationConsole && licenseKeyData.LicenseType != LicenseType.UserConsole && licenseKeyData.LicenseType != LicenseType.ActivityLogRetention && licenseKeyData.LicenseType != LicenseType.MfaUserLicense)
                    throw new ArgumentException("Incorrect license key type!");

                // Generate the a lirc serialised data
                String machineId = GetMachineId();

                // User Console keys start from the local device id. The organisation's stored
                // UcAppName replaces it when the flag is set, and a blank result falls back to the
                // configured name. Example: a UC key with the flag set and an empty UcAppName ends
                // up using UcAppNameFromSacConfig.
                if (licenseKeyData.LicenseType == LicenseType.UserConsole && licenseInstallRequest.UseDbValueForUcMachineId)
                {
                    // This reads the organisation loaded above. If no organisation exists for
                    // OrgId, the dereference fails and the generic handler reports it.
                    machineId = organisation.UcAppName;
                }

                if (String.IsNullOrWhiteSpace(machineId))
                {
                    if (licenseKeyData.LicenseType == LicenseType.UserConsole)
                    {
                        machineId = licenseInstallRequest.UcAppNameFromSacConfig;
                    }
                }

                // Customer Administration Console, Activity Log Retention and MFA user keys all
                // share the CAC app name, so they resolve their machine id the same way.
                if (licenseKeyData.LicenseType == LicenseType.CustomerAdministrationConsole || licenseKeyData.LicenseType == LicenseType.ActivityLogRetention || licenseKeyData.LicenseType == LicenseType.MfaUserLicense)
                {
                    if (licenseInstallRequest.UseDbValueForCacMachineId)
                    {
                        machineId = organisation.CacAppName;
                    }
                }

                if (String.IsNullOrWhiteSpace(machineId))
                {
                    if (licenseKeyData.LicenseType == LicenseType.CustomerAdministrationConsole || licenseKeyData.LicenseType == LicenseType.ActivityLogRetention || licenseKeyData.LicenseType == LicenseType.MfaUserLicense)
                    {
                        machineId = licenseInstallRequest.CacAppNameFromSacConfig;
                    }
                }

                // Reached only when the device id, the stored names and the configured names all
                // left the value blank.
                if (String.IsNullOrWhiteSpace(machineId))
                {
                    throw new ArgumentException("MachineID not found");
                }


                // The request sends the same value as both system id and machine id.
                // AddLicenseToDatabase later compares the returned key's SystemId with a machine
                // id it resolves again by the same rules.
                String systemId = machineId;

                // Produces the base64 request code; GetLirc shows its layout.
                lirc = GetLirc(systemId, machineId, licenseInstallRequest.LicenseKey);

                // Get the response
                using (var httpClient = new HttpClient())
                {
                    // The code travels as a single form field named LIRC.
                    var content = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("LIRC", lirc)
                    });

                    var httpResponse = await httpClient.PostAsync($"https://license.northwind.example/register/install-user-license.asp", content);

                    // A non-success HTTP status throws a plain Exception, which the generic
                    // handler reports with the status code appended. Only transport failures reach
                    // the HttpRequestException handler.
                    if (httpResponse.IsSuccessStatusCode)
                    {
                        var responseString = await httpResponse.Content.ReadAsStringAsync();

                        var responseXmlDoc = GetXmlDocFromXmlString(responseString);
                        // The reply must be XML whose /doc/status text is exactly OK on success. A
                        // missing node throws NullReferenceException, which the generic handler
                        // reports.
                        string status = responseXmlDoc.SelectSingleNode("/doc/status").InnerText;

                        if (status == "OK")
                        {
                            // The server's installation key is stored with the same machine-id
                            // flags and configured names as the request, so AddLicenseToDatabase
                            // resolves the same machine id.
                            string insKey = responseXmlDoc.SelectSingleNode("/doc/insKey").InnerText;
                            await AddLicenseToDatabase(insKey, licenseInstallRequest.OrgId, licenseInstallRequest.UseDbValueForUcMachineId, licenseInstallRequest.UseDbValueForCacMachineId, licenseInstallRequest.CacAppNameFromSacConfig, licenseInstallRequest.UcAppNameFromSacConfig);

                            result.LicenseInstalled = true;
                        }
                        else
                        {
                            // Any status other than OK is passed back verbatim as the error
                            // message.
                            result.ErrorMessage = status;
                            result.LicenseInstalled = false;
                        }
                    }
                    else
                    {
                        throw new Exception("Server error occured while processing the request " + httpResponse.StatusCode);
                    }
                }
            }
            catch (HttpRequestException)
            {
                // On a connection failure the built request code goes back in the result, so the
                // caller can show it for manual registration.
                result.LicenseInstallationRequestCode = lirc;
                result.LicenseInstalled = false;
                result.ErrorMessage = "Unable to contact Northwind Labs. Please register the License manually using the code below.";
            }
            catch (ArgumentException argumentException)
            {
                // Validation failures raised here and in AddLicenseToDatabase keep their own
                // messages, for example an expired key, a key for another system or a reused key.
                result.LicenseInstalled = false;
                result.ErrorMessage = argumentException.Message;
            }
            catch (Exception exception)
            {
                result.LicenseInstalled = false;
                result.ErrorMessage = "An unexpected error occured whilst trying to install license " + exception.Message;
            }


            return result;
        }

        /// <summary>
        /// Offline install. The caller supplies the installation key directly in
        /// LicenseInstallationRequestCode. It is stored after the same checks AddLicenseToDatabase
        /// applies to online installs, with no network call.
        /// </summary>
        public async Task<OfflineLicenseInstallResult> InstallLicense(OfflineLicenseInstallRequest licenseInstallRequest)
        {
            var result = new OfflineLicenseInstallResult();
            try
            {
                //Auth
                if (!PermissionsHelper.CanUserCreateTopLevelResourceOrInstallLicense(licenseInstallRequest.PermissionsClaimValue, licenseInstallRequest.OrgId, "LIC"))
                {
                    throw new AuthorizationException("You are not authorized to install licenses");
                }

                await AddLicenseToDatabase(licenseInstallRequest.LicenseInstallationRequestCode, licenseInstallRequest.OrgId, licenseInstallRequest.UseDbValueForUcMachineId, licenseInstallRequest.UseDbValueForCacMachineId, licenseInstallRequest.CacAppNameFromSacConfig, licenseInstallRequest.UcAppNameFromSacConfig);

                result.LicenseInstalled = true;
            }
            catch (System.Exception exception)
            {
                result.LicenseInstalled = false;
                result.ErrorMessage = exception.Message;
            }

            return result;
        }

        /// <summary>
        /// Checks whether an import would stay within the CAC token limit. The count covers every
        /// token of the organisation, and the limit is taken with the UC flag off. Example: limit
        /// 100 with 95 tokens allows an import of 5 (100 &lt;= 100) but not 6.
        /// </summary>
        public async Task<bool> CanOrganisationImportTokens(int orgId, int numberOfTokensToBeImported, bool useDbValueForCacMachineId)
        {
            int organisationTokenLimit = await GetOrganisationTokenLimit(orgId, LicenseType.CustomerAdministrationConsole, false, useDbValueForCacMachineId);

            var tokenSpecification = new TokenByOrgIdSpecification(orgId);

            int currentNumberOfTokens = await _asyncTokenRepository.CountAsync(tokenSpecification);

            return (numberOfTokensToBeImported + currentNumberOfTokens) <= organisationTokenLimit;
        }

        /// <summary>
        /// Reports whether all of the organisation's tokens, of every product type, are covered by
        /// the limit for the given license type. Types other than CAC or UC throw ArgumentException
        /// from GetOrganisationTokenLimit.
        /// </summary>
        public async Task<bool> DoesOrganisationHaveEnoughLicenses(int orgId, LicenseType licenseType, bool useDbValueForUcMachineId, bool useDbValueForCacMachineId)
        {
            int organisationTokenLimit = await GetOrganisationTokenLimit(orgId, licenseType, useDbValueForUcMachineId, useDbValueForCacMachineId);

            var tokenSpecification = new TokenByOrgIdSpecification(orgId);

            int currentNumberOfTokens = await _asyncTokenRepository.CountAsync(tokenSpecification);

            // A zero limit always counts as not enough, even for an organisation with no tokens;
            // otherwise the count may equal the limit. Example: 0 tokens with limit 0 gives false,
            // and 50 tokens with limit 50 gives true.
            return currentNumberOfTokens <= organisationTokenLimit && organisationTokenLimit != 0;
        }

        /// <summary>
        /// Sends warning emails for one license type across all organisations. For each
        /// organisation still within its licensed limit, it finds the first date in the next 30
        /// days when the limit will drop below the token count. It mails that date to each contact
        /// flagged for system alerts, then sends a summary to the support and sales recipients. In
        /// the CAC pass it also warns about an activity log retention license ending within 14
        /// days.
        /// </summary>
        public async Task SendExpirationReminderEmails(LicenseType licenseType)
        {
            var organisationsWithLicensesSpecification = new OrganisationWithLicensesAndContactsSpecification();

            var organisations = await _asyncOrganisationRepository.ListAsync(organisationsWithLicensesSpecification);

            foreach (var organisation in organisations)
            {
                var tokenSpecification = new TokenByOrgIdSpecification(organisation.OrgId);

                var numberOfTokens = await _asyncTokenRepository.CountAsync(tokenSpecification);

                // Both app-name flags are false, so every license is matched against the local
                // device id. A license that fails to decode or verify throws here, and since
                // nothing in this loop catches it, the run ends for the remaining organisations.
                int numberOfLicensedTokens = GetTokenLimitFromLicenses(organisation, organisation.Licenses, licenseType, false, false);

                // Organisations already over their limit get no warning from this branch.
                if (numberOfTokens <= numberOfLicensedTokens)
                {
                    DateTime? dateFallingBelowLicenseRequirement = null;
                    bool foundPotentialExpiryDate = false;

                    // Spare capacity is used up by each soon-to-expire license in expiry order,
                    // and the first license whose loss makes it negative gives the warning date.
                    // Example: limit 100 from licenses of 60 and 40 with 70 tokens gives spare 30.
                    // If the 40-token license expires within the window, spare becomes -10 and
                    // that key's expiry date is reported.
                    int spareLicenses = numberOfLicensedTokens - numberOfTokens;

                    // Only licenses not yet expired and expiring within 30 days count. The filter
                    // uses the stored ExpiryDate, while the reported date comes from the decoded
                    // key's LicExpDate.
                    foreach (var license in organisation.Licenses.Where(x => x.LicenseType == licenseType && x.ExpiryDate < DateTime.UtcNow.AddDays(30) && x.ExpiryDate > DateTime.UtcNow).OrderBy(x => x.ExpiryDate).ToList())
                    {
                        var licenseInstallationKeyData = GetLicenseInstallationKeyDataFromEncryptedBase64String(license.LicenseInstallationKey);

                        // The limit subtracted here comes from the decoded installation key, not
                        // from the stored License row.
                        spareLicenses -= licenseInstallationKeyData.TokenLimit;

                        if (spareLicenses < 0)
                        {
                            dateFallingBelowLicenseRequirement = licenseInstallationKeyData.LicExpDate;
                            foundPotentialExpiryDate = true;
                            break;
                        }
                    }

                    // Retention and MFA license types leave the product name empty in the email
                    // text.
                    string appName = "";

                    if (licenseType == LicenseType.CustomerAdministrationConsole)
                        appName = "Customer Administration Console";

                    if (licenseType == LicenseType.UserConsole)
                        appName = "User Console";

                    if (foundPotentialExpiryDate)
                    {


                        var contactsNotified = new List<string>();

                        // Each contact is tried on its own. A failed send is swallowed, and that
                        // contact is left out of the list in the admin email.
                        foreach (var contact in organisation.Contacts.Where(x => x.RecieveSystemAlerts))
                        {
                            try
                            {
                                var contactEmail = new EmailMessage();
                                contactEmail.Content = $"<!DOCTYPE html><html><p>Dear {contact.FirstName},</p>" +
                                $"<p>The licensed token count in your SafeID Token Service {appName} will fall below the token count in your stores at Midnight on {dateFallingBelowLicenseRequirement.Value.ToString("dd-MMMM-yyyy")} UTC.</p>" +
                                "<p>If you have any questions or require assistance, please contact your account manager at Northwind Labs, or our support team on <a href=\"mailto: support @northwind.example\">support@northwind.example</a></p>" +
                                "<p>Best Regards</p><p>Service Team<br>Northwind Labs<br>Web: <a href=\"www.northwind.example\">www.northwind.example</a><br>US: 555 010 0100<br>UK: 020 7946 0000</p></html>";
                                contactEmail.Subject = "SafeID Token Service";
                                contactEmail.ToAddresses.Add(new EmailAddress() { Address = contact.EmailAddress, Name = contact.FirstName + " " + contact.LastName });
                                await _emailService.Send(contactEmail, organisation.OrgId);

                                contactsNotified.Add($"{contact.FirstName} {contact.LastName} ({contact.EmailAddress})");
                            }
                            catch(Exception)
                            {
                                //Ignore, keep trying for other contacts
                            }
                        }
                        // The admin email is built and sent even when no contact was notified, and
                        // it says so instead of listing contacts.
                        try
                        {
                            var adminEmail = new EmailMessage();
                            adminEmail.Content = $"<p>The licensed token count for {organisation.Name} SafeID Token Service {appName} will fall below the token count in your stores at Midnight on {dateFallingBelowLicenseRequirement.Value.ToString("dd-MMMM-yyyy")} UTC.</p>";
                            if (contactsNotified.Count > 0)
                            {
                                adminEmail.Content += "<p>The contact(s) in the organisation listed below have been notified<br><br><ul>";
                                foreach (string notified in contactsNotified)
                                {
                                    adminEmail.Content += "<li>" + notified + "</li>";
                                }
                                adminEmail.Content += "</ul></p>";
                            }
                            else
                            {
                                adminEmail.Content += "<p>The organisation has not provided created any contact(s) for notifications</p>";
                            }

                            // The subject combines organisation name, product name and warning
                            // date, so separate warnings can be told apart.
                            adminEmail.Subject = "License Expiry-" + organisation.Name + "-" + appName + "-" + dateFallingBelowLicenseRequirement.Value.ToString("dd-MMMM-yyyy");
                            adminEmail.ToAddresses.Add(new EmailAddress() { Address = "safeid.support@northwind.example", Name = "SafeID Support" });
                            adminEmail.ToAddresses.Add(new EmailAddress() { Address = "sales@northwind.example", Name = "Sales" });
                            await _emailService.Send(adminEmail, organisation.OrgId);
                        }
                        catch(Exception)
                        {
                           //Ignore; try other organisations
                        }
                    }
                }

                // The retention warning runs only in the CAC pass, so calling the method once per
                // type does not send it twice. It runs whether or not the token check above sent
                // anything.
                if (licenseType == LicenseType.CustomerAdministrationConsole)
                {
                    // Picks the retention license with the latest ExpiryDate. AddLicenseToDatabase
                    // deletes older retention licenses before storing a new one, so installs
                    // through it leave at most one.
                    var logRetentionLicense = organisation.Licenses.OrderByDescending(x => x.ExpiryDate).FirstOrDefault(x => x.LicenseType == LicenseType.ActivityLogRetention);

                    if (logRetentionLicense != null)
                    {
                        // Warns only within 14 days before the stored expiry; an already expired
                        // license is skipped.
                        if (logRetentionLicense.ExpiryDate < DateTime.UtcNow.AddDays(14) && logRetentionLicense.ExpiryDate > DateTime.UtcNow)
                        {
                            var contactsNotified = new List<string>();

                            foreach (var contact in organisation.Contacts.Where(x => x.RecieveSystemAlerts))
                            {
                                try
                                {
                                    var contactEmail = new EmailMessage();
                                    contactEmail.Content = $"<!DOCTYPE html><html><p>Dear {contact.FirstName},</p>" +
                                        $"<p>The license for your extra days of Activity Log Retention will expire at Midnight on {logRetentionLicense.ExpiryDate.ToString("dd-MMMM-yyyy")} UTC.</p>" +
                                        "<p>If you have any questions or require assistance, please contact your account manager at Northwind Labs, or our support team on <a href=\"mailto: support @northwind.example\">support@northwind.example</a></p>" +
                                        "<p>Best Regards</p><p>Service Team<br>Northwind Labs<br>Web: <a href=\"www.northwind.example\">www.northwind.example</a><br>US: 555 010 0100<br>UK: 020 7946 0000</p></html>";
                                    contactEmail.Subject = "SafeID Token Service";
                                    contactEmail.ToAddresses.Add(new EmailAddress() { Address = contact.EmailAddress, Name = contact.FirstName + " " + contact.LastName });
                                    await _emailService.Send(contactEmail, organisation.OrgId);

                                    contactsNotified.Add($"{contact.FirstName} {contact.LastName} ({contact.EmailAddress})");
                                }
                                catch (Exception)
                                {
                                    //Ignore, keep trying for other contacts
                                }
                            }
                            try
                            {
                                var adminEmail = new EmailMessage();
                                adminEmail.Content = $"<p>The license for extra days of log retention for {organisation.Name} will expire at Midnight on {logRetentionLicense.ExpiryDate.ToString("dd-MMMM-yyyy")} UTC.</p>";
                                if (contactsNotified.Count > 0)
                                {
                                    adminEmail.Content += "<p>The contact(s) in the organisation listed below have been notified<br><br><ul>";
                                    foreach (string notified in contactsNotified)
                                    {
                                        adminEmail.Content += "<li>" + notified + "</li>";
                                    }
                                    adminEmail.Content += "</ul></p>";
                                }
                                else
                                {
                                    adminEmail.Content += "<p>The organisation has not provided created any contact(s) for notifications</p>";
                                }

                                adminEmail.Subject = "License Expiry-" + organisation.Name + "-" + "Extra Log Retention Days-" + logRetentionLicense.ExpiryDate.ToString("dd-MMMM-yyyy");
                                adminEmail.ToAddresses.Add(new EmailAddress() { Address = "safeid.support@northwind.example", Name = "SafeID Support" });
                                adminEmail.ToAddresses.Add(new EmailAddress() { Address = "sales@northwind.example", Name = "Sales" });
                                await _emailService.Send(adminEmail, organisation.OrgId);
                            }
                            catch(Exception)
                            {
                                //Ignore; try other organisations
                            }
                           
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Classifies one stored license. The result is Unverified when no machine id can be
        /// resolved, Invalid when the key's SystemId differs from it, Expired when LicExpDate has
        /// passed, and OK otherwise. The mismatch test comes first, so a key that is both
        /// mismatched and expired reads Invalid. Unlike installation, there is no fallback to
        /// configured app names.
        /// </summary>
        public string GetLicenseStatus(Organisation organisation, License license, bool useDbValueForUcMachineId, bool useDbValueForCacMachineId)
        {
            string status = "OK";

            // Decoding verifies the signature and throws on a bad one, so an altered stored key
            // raises an exception rather than returning a status.
            LicenseInstallationKeyData licenseInstallationKeyData = GetLicenseInstallationKeyDataFromEncryptedBase64String(license.LicenseInstallationKey);

            var licenseKeyData = GetLicenseKeyDataFromLicenseKey(licenseInstallationKeyData.LicenseKey);

            string machineId = GetMachineId();

            if (licenseKeyData.LicenseType == LicenseType.UserConsole && useDbValueForUcMachineId)
            {
                machineId = organisation.UcAppName;
            }

            // CAC, retention and MFA keys take the stored CacAppName when asked, the same grouping
            // InstallLicense uses.
            if ((licenseKeyData.LicenseType == LicenseType.CustomerAdministrationConsole || licenseKeyData.LicenseType == LicenseType.ActivityLogRetention || licenseKeyData.LicenseType == LicenseType.MfaUserLicense) && useDbValueForCacMachineId)
            {
                machineId = organisation.CacAppName;
            }

            if (String.IsNullOrWhiteSpace(machineId))
            {
                status = "Unverified";
                return status;
            }

            if (licenseInstallationKeyData.SystemId != machineId)
            {
                status = "Invalid";
            }
            else if (licenseInstallationKeyData.LicExpDate < DateTime.UtcNow)
            {
                status = "Expired";
            }

            return status;
        }

        /// <summary>
        /// Sums the limits of the organisation's unexpired, machine-matched CAC or UC licenses.
        /// Other types are rejected up front because elsewhere their TokenLimit field is read as
        /// retention days or MFA seats.
        /// </summary>
        public async Task<int> GetOrganisationTokenLimit(int orgId, LicenseType licenseType, bool useDbValueForUcMachineId, bool useDbValueForCacMachineId)
        {
            if (licenseType != LicenseType.CustomerAdministrationConsole && licenseType != LicenseType.UserConsole)
            {
                throw new ArgumentException("License is not valid for token limit counts!");
            }

            Organisation organisation = await _asyncOrganisationRepository.GetByIdAsync(orgId);

            var licenseSpecification = new LicenseByOrgIdSpecification(orgId);
            var organisationLicenses = await _asyncLicenseRepository.ListAsync(licenseSpecification);

            return GetTokenLimitFromLicenses(organisation, organisationLicenses, licenseType, useDbValueForUcMachineId, useDbValueForCacMachineId);
        }

        /// <summary>
        /// Pins the current device id as the organisation's CAC or UC app name. Later calls that
        /// pass the use-DB-value flags then resolve to this id, even if the process later runs on
        /// another machine. Any other type leaves both names unchanged but still saves the
        /// organisation.
        /// </summary>
        public async Task SetOrganisationAppName(int orgId, LicenseType licenseType)
        {
            Organisation organisation = await _asyncOrganisationRepository.GetByIdAsync(orgId);

            if (licenseType == LicenseType.CustomerAdministrationConsole)
                organisation.CacAppName = GetMachineId();

            if (licenseType == LicenseType.UserConsole)
                organisation.UcAppName = GetMachineId();

            await _asyncOrganisationRepository.UpdateAsync(organisation);
        }

        /// <summary>
        /// Builds the license dashboard figures: token counts per product type, CAC and UC licensed
        /// totals with the date each drops below the token count, MFA seats and assignments, and
        /// activity log retention days.
        /// </summary>
        public async Task<OrganisationLicenseSummary> GetOrganisationLicenseSummary(int orgId, bool useDbValueForUcMachineId, bool useDbValueForCacMachineId)
        {
            var organisationLicenseSummary = new OrganisationLicenseSummary();

            var organisation = await _asyncOrganisationRepository.GetByIdAsync(orgId);
            // The organisation's current configured retention, reported as 0 while the activity
            // log is disabled.
            organisationLicenseSummary.NumberOfDaysOfLogRetention = organisation.ActivityLogEnabled ? organisation.ActivityLogRetentionDays : 0;

            var tokenSpecification = new TokenByOrgIdSpecification(orgId);
            organisationLicenseSummary.TokenCount = await _asyncTokenRepository.CountAsync(tokenSpecification);

            //Oath Tokens
            organisationLicenseSummary.NumberOfOathTokens = await _asyncTokenRepository.CountAsync(new TokenByOrgIdAndTokenProductTypeSpecification(orgId, TokenProductType.OathOtpToken));
            organisationLicenseSummary.NumberOfOathTokensAssigned = await _asyncTokenAssignmentRepository.CountAsync(new TokenAssignmentByOrgIdAndTokenProductType(orgId, TokenProductType.OathOtpToken));
            // Unassigned counts are plain differences. Example: 12 OATH tokens with 9 assignments
            // gives 3.
            organisationLicenseSummary.NumberOfOathTokensUnassigned = organisationLicenseSummary.NumberOfOathTokens - organisationLicenseSummary.NumberOfOathTokensAssigned;

            //Fido Tokens
            organisationLicenseSummary.NumberOfFidoTokens = await _asyncTokenRepository.CountAsync(new TokenByOrgIdAndTokenProductTypeSpecification(orgId, TokenProductType.FidoToken));
            organisationLicenseSummary.NumberOfFidoTokensAssigned = await _asyncTokenAssignmentRepository.CountAsync(new TokenAssignmentByOrgIdAndTokenProductType(orgId, TokenProductType.FidoToken));
            organisationLicenseSummary.NumberOfFidoTokensUnassigned = organisationLicenseSummary.NumberOfFidoTokens - organisationLicenseSummary.NumberOfFidoTokensAssigned;

            //Prox Tokens
            organisationLicenseSummary.NumberOfProxTokens = await _asyncTokenRepository.CountAsync(new TokenByOrgIdAndTokenProductTypeSpecification(orgId, TokenProductType.RfidToken));
            organisationLicenseSummary.NumberOfProxTokensAssigned = await _asyncTokenAssignmentRepository.CountAsync(new TokenAssignmentByOrgIdAndTokenProductType(orgId, TokenProductType.RfidToken));
            organisationLicenseSummary.NumberOfProxTokensUnassigned = organisationLicenseSummary.NumberOfProxTokens - organisationLicenseSummary.NumberOfProxTokensAssigned;

            // Reloads the organisation with its licenses included; the limit and date calculations
            // below read the Licenses collection from this instance.
            Organisation organisationWithLicenses = await _asyncOrganisationRepository.FirstOrDefaultAsync(new OrganisationWithLicensesByOrgIdSpecification(orgId));
            organisationLicenseSummary.TotalLicensedCacTokenCount = GetTokenLimitFromLicenses(organisationWithLicenses, organisationWithLicenses.Licenses, LicenseType.CustomerAdministrationConsole, useDbValueForUcMachineId, useDbValueForCacMachineId);
            // Uses the total token count across all product types, not the count for one product.
            organisationLicenseSummary.CacDateTokenCountWillExceedLicensedTokenCount = DateTokenLimitFallingBelowTokenCount(organisationLicenseSummary.TokenCount, LicenseType.CustomerAdministrationConsole, organisationLicenseSummary.TotalLicensedCacTokenCount, organisationWithLicenses.Licenses);

            // This call can lower and save the stored retention days when the licensed maximum has
            // shrunk.
            organisationLicenseSummary.DaysOfActivityLogRetention = GetOrganisationActivityLogRetentionDayCount(organisationWithLicenses);


            // MFA totals are matched against the local device id only, because
            // GetTokenLimitFromLicenses applies app-name overrides to CAC and UC licenses alone.
            organisationLicenseSummary.TotalUserMfaLicenses = GetTokenLimitFromLicenses(organisationWithLicenses, organisationWithLicenses.Licenses, LicenseType.MfaUserLicense, useDbValueForUcMachineId, useDbValueForCacMachineId);

            organisationLicenseSummary.UserMfaLicensesAssignmentCount = await _asyncUserMfaLicenseAssignmentRepository.CountAsync(new UserMfaLicenseAssignmentFilterSpecification(orgId));

            if ((organisationWithLicenses.Licenses.Where(x => x.LicenseType == LicenseType.MfaUserLicense).Any()))
            {
                // Reports the earliest stored expiry among all MFA licenses, including licenses
                // that have already expired.
                organisationLicenseSummary.DateUserMfaLicenseAssignmentCountWillExceedLicense = organisationWithLicenses.Licenses.Where(x => x.LicenseType == LicenseType.MfaUserLicense).Select(x => x.ExpiryDate).Min();
            }


            // Uses the latest-expiring retention license. The maximum is its extra days plus the
            // free days, and those extra days are 0 when the key has expired or was issued for
            // another machine.
            var activityLogRetentionLicense = organisationWithLicenses.Licenses.OrderByDescending(x => x.ExpiryDate).FirstOrDefault(x => x.LicenseType == LicenseType.ActivityLogRetention);

            if (activityLogRetentionLicense != null)
            {
                organisationLicenseSummary.DateExtraRetentionDaysExpire = activityLogRetentionLicense.ExpiryDate;
                organisationLicenseSummary.MaximumNumberOfDaysOfLogRetention = GetMaximumExtraLogRetentionDayCount(activityLogRetentionLicense) + FreeDaysOfActivityLogRetention;
                // Set only when a retention license exists; otherwise this property keeps its
                // default.
                organisationLicenseSummary.MaximumNumberOfDaysWithoutLicense = FreeDaysOfActivityLogRetention;
            }
            else
            {
                organisationLicenseSummary.MaximumNumberOfDaysOfLogRetention = FreeDaysOfActivityLogRetention;
            }


            // Only the UC figures are guarded. GetTokenLimitFromLicenses throws ArgumentException
            // when a UC license exists but its machine id resolves blank, for example with the UC
            // flag set and UcAppName empty. The CAC figures above are not guarded, so the same
            // case for CAC propagates to the caller.
            try
            {
                organisationLicenseSummary.TotalLicensedUcTokenCount = GetTokenLimitFromLicenses(organisationWithLicenses, organisationWithLicenses.Licenses, LicenseType.UserConsole, useDbValueForUcMachineId, useDbValueForCacMachineId);
                // .Value is filled on this path because the total was assigned on the line above.
                organisationLicenseSummary.UcDateTokenCountWillExceedLicensedTokenCount = DateTokenLimitFallingBelowTokenCount(organisationLicenseSummary.TokenCount, LicenseType.UserConsole, organisationLicenseSummary.TotalLicensedUcTokenCount.Value, organisationWithLicenses.Licenses);
            }
            catch (ArgumentException)
            {
                //This happens if the User Console License has not yet been installed
            }
            return organisationLicenseSummary;
        }

        /// <summary>
        /// Allowed retention is the free days plus the extra days of the first unexpired retention
        /// license. The organisation's stored retention is clamped down to that value, and the
        /// method returns it, or 0 when the activity log is disabled. Example: 1 free day and a
        /// 90-day license allow 91, so a stored 120 is lowered to 91 and 91 is returned.
        /// </summary>
        public int GetOrganisationActivityLogRetentionDayCount(Organisation organisationWithLicenses)
        {
            var validExtraLogRetentionLicense = organisationWithLicenses.Licenses.FirstOrDefault(x => x.ExpiryDate > DateTime.UtcNow && x.LicenseType == LicenseType.ActivityLogRetention);

            int numberOfLogRetentionDays = FreeDaysOfActivityLogRetention;

            if (validExtraLogRetentionLicense != null)
            {
                numberOfLogRetentionDays += GetMaximumExtraLogRetentionDayCount(validExtraLogRetentionLicense);
            }

            // This only lowers the setting; a stored value below the allowance is kept as it is.
            if (organisationWithLicenses.ActivityLogRetentionDays > numberOfLogRetentionDays)
            {
                organisationWithLicenses.ActivityLogRetentionDays = numberOfLogRetentionDays;
                _asyncOrganisationRepository.UpdateAsync(organisationWithLicenses);
            }

            if (!organisationWithLicenses.ActivityLogEnabled)
            {
                return 0;
            }
            else
            {
                return organisationWithLicenses.ActivityLogRetentionDays;
            }
        }

        /// <summary>
        /// Computes the same allowance as GetOrganisationActivityLogRetentionDayCount, but reads
        /// licenses from the repository and leaves the stored setting untouched.
        /// </summary>
        public async Task<int> GetMaximumLogRetentionDayCountByOrgId(int orgId)
        {
            var maximumDaysOfLogRetention = FreeDaysOfActivityLogRetention;

            var validExtraLogRetentionLicense = (await _asyncLicenseRepository.ListAsync(new LicenseByOrgIdSpecification(orgId))).FirstOrDefault(x => x.ExpiryDate > DateTime.UtcNow && x.LicenseType == LicenseType.ActivityLogRetention);

            if (validExtraLogRetentionLicense != null)
            {
                maximumDaysOfLogRetention += GetMaximumExtraLogRetentionDayCount(validExtraLogRetentionLicense);
            }

            return maximumDaysOfLogRetention;
        }

        /// <summary>
        /// Decides whether a user may use MFA and assigns a license when needed. It first tries
        /// licenses already assigned to the user. Failing that, it gathers the licenses the user's
        /// policies make available and assigns the first one with free capacity. It returns true
        /// when the user ends with a usable license.
        /// </summary>
        public async Task<bool> DoesUserHaveAValidMfaLicense(int orgId, int identitySourceId, string userUuid)
        {
            bool userAssignedValidLicense = false;

            //First check if user has a valid assigned license

            var assignments = await _asyncUserMfaLicenseAssignmentRepository.ListAsync(new UserMfaLicenseAssignmentByUserSpecification(identitySourceId, userUuid));

            // Existing assignments are tried latest expiry first, and only the first license that
            // is unexpired, bound to this machine and of MFA type decides the outcome.
            foreach (var assignment in assignments.OrderByDescending(x => x.License.ExpiryDate))
            {
                var licenseInstallationKeyData = GetLicenseInstallationKeyDataFromEncryptedBase64String(assignment.License.LicenseInstallationKey);

                // Compares the key's MachineId field with the local device id; no app-name
                // override applies here.
                if (licenseInstallationKeyData.LicExpDate > DateTime.UtcNow && licenseInstallationKeyData.MachineId == GetMachineId()  && GetLicenseKeyDataFromLicenseKey(licenseInstallationKeyData.LicenseKey).LicenseType == LicenseType.MfaUserLicense)
                {
                    int licenseLimit = licenseInstallationKeyData.TokenLimit;

                    var assignmentCount = await _asyncUserMfaLicenseAssignmentRepository.CountAsync(new UserMfaLicenseAssignmentByLicenseIdSpecification(assignment.LicenseId));
                    // An over-subscribed license ends this search. Example: limit 10 with 11
                    // assignments sends the user on to the policy-based search, while 10 of 10
                    // keeps the license.
                    if (licenseLimit < assignmentCount)
                        break;

                    userAssignedValidLicense = true;
                    break;
                }
            }

            // Reached when no existing assignment qualified. Candidates are collected in a
            // dictionary keyed by LicenseKey, so a license reachable through several policies is
            // considered once.
            if (!userAssignedValidLicense)
            {
                //Fetch assigned licenses
                Dictionary<string, License> licenseToCheckByProductKey = new Dictionary<string, License>();

                bool userCanUseAnyOrganisationLicense = false;
                //Fetch policies potentially covering user
                var assignmentPolicies = await _asyncLicenseAssignmentPolicyRepository.ListAsync(new LicenseAssignmentPolicyAllUsersByOrgIdSpecification(orgId));
                // A policy in the all-users list with AllLicenses set opens every MFA license of
                // the organisation, so the group checks below are skipped.
                if (assignmentPolicies.Any(x => x.AllLicenses))
                {
                    userCanUseAnyOrganisationLicense = true;
                }

                if (!userCanUseAnyOrganisationLicense)
                {
                    // Without such a policy, the licenses listed on the all-users policies are the
                    // first candidates.
                    foreach (License license in assignmentPolicies.SelectMany(x => x.Licenses))
                    {
                        if (!licenseToCheckByProductKey.ContainsKey(license.LicenseKey))
                            licenseToCheckByProductKey.Add(license.LicenseKey, license);
                    }

                    var potentiallyAssignedPolicies = await _asyncLicenseAssignmentPolicyRepository.ListAsync(new LicenseAssignmentPolicyPotentiallyAssignedSpecification(orgId));

                    // Only group assignments from the user's own identity source are checked.
                    List<string> groupIdsToCheck = potentiallyAssignedPolicies.SelectMany(x => x.GroupAssignments).Where(x => x.IdentitySourceId == identitySourceId).Select(x=>x.Identifier).ToList();

                    IdentitySource identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(identitySourceId);

                    Dictionary<string, bool> groupMembershipCheckResult = null;
                    // Group membership is resolved only for Azure AD identity sources. Any other
                    // source type throws NotSupportedException when there are groups to check;
                    // when there are none, no lookup happens.
                    if (groupIdsToCheck.Count > 0)
                    {
                        if (identitySource is AzureAdIdentitySource azureAdIdentitySource)
                        {
                            groupMembershipCheckResult = await _azureADService.CheckUserGroupMemberships(azureAdIdentitySource, userUuid, groupIdsToCheck);
                        }
                        else
                        {
                            throw new NotSupportedException("Identity source type not supported");
                        }
                    }


                    // A policy applies when at least one of its groups reported membership as
                    // true. An applying policy with AllLicenses ends this loop, since every
                    // organisation license is added next.
                    foreach (var policy in potentiallyAssignedPolicies.Where(x => x.GroupAssignments.Any(a => groupMembershipCheckResult != null && groupMembershipCheckResult.ContainsKey(a.Identifier) && groupMembershipCheckResult[a.Identifier])))
                    {
                        if (policy.AllLicenses)
                        {
                            userCanUseAnyOrganisationLicense = true;
                            break;
                        }
                        foreach (License license in policy.Licenses)
                        {
                            if (!licenseToCheckByProductKey.ContainsKey(license.LicenseKey))
                                licenseToCheckByProductKey.Add(license.LicenseKey, license);
                        }
                    }
                }

                if(userCanUseAnyOrganisationLicense)
                {
                    // All MFA licenses of the organisation join the candidates, skipping keys
                    // already present.
                    foreach (License license in await _asyncLicenseRepository.ListAsync(new LicenseByOrgIdAndTypeSpecification(orgId, LicenseType.MfaUserLicense)))
                    {
                        if (!licenseToCheckByProductKey.ContainsKey(license.LicenseKey))
                            licenseToCheckByProductKey.Add(license.LicenseKey, license);
                    }
                }

                //Try to assign a license
                foreach (License license in licenseToCheckByProductKey.Values)
                {
                    var licenseInstallationKeyData = GetLicenseInstallationKeyDataFromEncryptedBase64String(license.LicenseInstallationKey);

                    // Uses the same validity test as for existing assignments: unexpired, bound to
                    // this machine by MachineId, and decoding to the MFA type.
                    if (licenseInstallationKeyData.LicExpDate > DateTime.UtcNow && licenseInstallationKeyData.MachineId == GetMachineId()  && GetLicenseKeyDataFromLicenseKey(licenseInstallationKeyData.LicenseKey).LicenseType == LicenseType.MfaUserLicense)
                    {
                        int licenseLimit = licenseInstallationKeyData.TokenLimit;

                        var assignmentCount = await _asyncUserMfaLicenseAssignmentRepository.CountAsync(new UserMfaLicenseAssignmentByLicenseIdSpecification(license.LicenseId));
                        // Needs strictly free capacity. Example: limit 10 with 9 assignments gets
                        // a new row, while 10 with 10 is skipped and the next candidate is tried.
                        if (licenseLimit > assignmentCount)
                        {
                            await _asyncUserMfaLicenseAssignmentRepository.AddAsync(new UserMfaLicenseAssignment() { LicenseId = license.LicenseId, OrgId = license.OrgId, UserUuid = userUuid, IdentitySourceId = identitySourceId });
                            userAssignedValidLicense = true;
                            break;
                        }
                    }
                }
            }
            return userAssignedValidLicense;
        }

        /// <summary>
        /// Deletes one assignment after checking that the caller may act on the assigned user, who
        /// is looked up through the assignment's identity source.
        /// </summary>
        public async Task UnassignUserMfaLicense(UserMfaLicenseUnassignRequest userMfaLicenseUnassignRequest)
        {
            //Checking if user is found and permissions
            var assignment = await _asyncUserMfaLicenseAssignmentRepository.GetByIdAsync(userMfaLicenseUnassignRequest.UserMfaLicenseAssignmentId);

            if(assignment == null)
            {
                throw new ArgumentException("Assignment not found");
            }

            var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(assignment.IdentitySourceId);

            IObjectAuthPropertyCheck userToCheck = null;

            // A null identity source matches no type pattern, so it falls to the default branch
            // and throws NotSupportedException like an unsupported type.
            switch(identitySource)
            {
                case AzureAdIdentitySource azureAdIdentitySource:
                    AzureAdUser user = await _azureADService.GetUserFromAzureByIdV2(azureAdIdentitySource, assignment.UserUuid);
                    if(user != null)
                    {
                        userToCheck = user;
                    }
                    break;
                case SalesForceIdentitySource salesForceIdentitySource:
                    SalesForceUser salesForceUser = await _salesForceService.GetSalesForceUser(salesForceIdentitySource, assignment.UserUuid);
                    if (salesForceUser != null)
                    {
                        userToCheck = salesForceUser;
                    }
                    break;
                case OktaIdentitySource oktaIdentitySource:
                    OktaUser oktaUser = await _oktaService.GetOktaUser(oktaIdentitySource, assignment.UserUuid);
                    if (oktaUser != null)
                    {
                        userToCheck = oktaUser;
                    }
                    break;
                default:
                    throw new NotSupportedException("Identity source type not supported");
            }

            // When the user still resolves, the check runs against that user object. Otherwise an
            // organisation-level check allows removing assignments of users who no longer resolve.
            if(userToCheck != null)
            {
                if (!await PermissionsHelper.CanUserOperateResource(userMfaLicenseUnassignRequest.PermissionsClaimValue, userToCheck, "UML"))
                {
                    throw new AuthorizationException("You are not permitted to unassign licenses from this user");
                }
            }
            else //User not found: Potential deleted user
            {
                if (!PermissionsHelper.CanUserPotentiallyOperateResource(userMfaLicenseUnassignRequest.PermissionsClaimValue, assignment.OrgId, "USR", "UML", null))
                {
                    throw new AuthorizationException("You are not permitted to unassign licenses from this user");
                }
            }

            await _asyncUserMfaLicenseAssignmentRepository.DeleteAsync(assignment);
        }

        /// <summary>
        /// Manual assignment. Not-found, permission and duplicate problems come back in the result,
        /// while an unsupported identity source still throws. Checks run in this order: the user
        /// exists, the caller may assign licenses to the user, the caller may assign users to the
        /// license, and no assignment already exists for that user and license.
        /// </summary>
        public async Task<UserMfaLicenseAssignmentResult> AssignUserMfaLicense(UserMfaLicenseAssignRequest userMfaLicenseAssignRequest)
        {
            var result = new UserMfaLicenseAssignmentResult();

            var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(userMfaLicenseAssignRequest.IdentitySourceId);

            // Display text for the result messages, built separately for each identity source
            // type.
            string userNameAndUpn = null;

            IObjectAuthPropertyCheck userToCheck = null;

            switch (identitySource)
            {
                case AzureAdIdentitySource azureAdIdentitySource:
                    AzureAdUser user = await _azureADService.GetUserFromAzureByIdV2(azureAdIdentitySource, userMfaLicenseAssignRequest.UserUuid);
                    if (user != null)
                    {
                        userToCheck = user;
                        userNameAndUpn = user.DisplayName + $" ({user.Upn})";
                    }
                    break;
                case SalesForceIdentitySource salesForceIdentitySource:
                    SalesForceUser salesForceUser = await _salesForceService.GetSalesForceUser(salesForceIdentitySource, userMfaLicenseAssignRequest.UserUuid);

                    if (salesForceUser != null)
                    {
                        userToCheck = salesForceUser;
                        userNameAndUpn = $"{salesForceUser.FirstName} {salesForceUser.LastName} ({salesForceUser.Username})";
                    }
                    break;
                case OktaIdentitySource oktaIdentitySource:
                    OktaUser oktaUser = await _oktaService.GetOktaUser(oktaIdentitySource, userMfaLicenseAssignRequest.UserUuid);
                    if (oktaUser != null)
                    {
                        userToCheck = oktaUser;
                        userNameAndUpn = $"{oktaUser.Profile.FirstName} {oktaUser.Profile.LastName} ({oktaUser.Profile.Login})";
                    }
                    break;
                default:
                    throw new NotSupportedException("Identity source type not supported");
            }

            if (userToCheck == null)
            {
                result.Error = true;
                result.ResultMessage = "User not found!";
                return result;
            }

            if (!await PermissionsHelper.CanUserOperateResource(userMfaLicenseAssignRequest.PermissionsClaimValue, userToCheck, "AML"))
            {
                result.Error = true;
                result.ResultMessage = "You are not permitted to assign Licenses to this User!";
                return result;
            }

            var license = await _asyncLicenseRepository.GetByIdAsync(userMfaLicenseAssignRequest.LicenseId);

            if (!await PermissionsHelper.CanUserOperateResource(userMfaLicenseAssignRequest.PermissionsClaimValue, license, "AUSR"))
            {
                result.Error = true;
                result.ResultMessage = "You are not permitted to assign Users to this License!";
                return result;
            }

            // Duplicates are detected per identity source, user and license, so the same user may
            // hold several different licenses.
            if (await _asyncUserMfaLicenseAssignmentRepository.AnyAsync(new UserMfaLicenseAssignmentByUserAndLicenseSpecification(userMfaLicenseAssignRequest.IdentitySourceId, userMfaLicenseAssignRequest.UserUuid, userMfaLicenseAssignRequest.LicenseId)))
            {
                result.Error = true;
                result.ResultMessage = "License " + license.LicenseKey + " has already be assigned to User " + userNameAndUpn;
                return result;
            }

            await _asyncUserMfaLicenseAssignmentRepository.AddAsync(new UserMfaLicenseAssignment() { LicenseId = license.LicenseId, OrgId = license.OrgId, UserUuid = userMfaLicenseAssignRequest.UserUuid, IdentitySourceId = userMfaLicenseAssignRequest.IdentitySourceId });
            result.Error = false;
            result.ResultMessage = "License " + license.LicenseKey + " has sucessfully be assigned to User " + userNameAndUpn;

            return result;
        }

        /// <summary>
        /// Replaces a policy's settings, license list and group list from the request and saves it.
        /// A failed check throws before UpdateAsync, so nothing is saved, although the loaded
        /// entity has already been changed in memory.
        /// </summary>
        public async Task UpdateLicenseAssignmentPolicy(LicenseAssignmentPolicyUpdateRequest request)
        {
            var policy = await _asyncLicenseAssignmentPolicyRepository.FirstOrDefaultAsync(new LicenseAssignmentPolicyWithLicensesAndAssignmentByPolicyId(request.PolicyId));

            if (policy == null)
                throw new ArgumentException("Policy not found");

            if(!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, policy, "UP"))
            {
                throw new AuthorizationException("You are not authorized to update this policy");
            }


            // Only one policy per organisation may have both AllUsers and AllLicenses. The lookup
            // is skipped when this policy already has both, because it would find itself.
            if (request.AllUsers && request.AllLicenses)
            {
                if (!policy.AllUsers || !policy.AllLicenses)
                {
                    var conflictingPolicy = await _asyncLicenseAssignmentPolicyRepository.FirstOrDefaultAsync(new LicenseAssignmentPolicyAnyUserAnyLicenseByOrgId(policy.OrgId));

                    if(conflictingPolicy != null)
                        throw new ArgumentException($"A Policy ({conflictingPolicy.Name}) with All Licenses and All Users set to true already exists");
                }
                
            }

            policy.Name = request.Name;
            policy.Description = request.Description;
            policy.Status = request.PolicyStatus;

            policy.AllLicenses = request.AllLicenses;
            // Licenses are rebuilt from the request rather than merged; with AllLicenses set the
            // list stays empty.
            policy.Licenses.Clear();

            if (!request.AllLicenses)
            {
                foreach (var licenseId in request.AssignedLicenseIds)
                {
                    var license = await _asyncLicenseRepository.GetByIdAsync(licenseId);

                    if (license == null)
                        throw new ArgumentException($"License with ID {licenseId} not found");

                    // Each listed license must belong to the policy's own organisation.
                    if (license.OrgId != policy.OrgId)
                        throw new AuthorizationException("You are not permitted assign to one or more license(s) to this policy");

                    policy.Licenses.Add(license);
                }
            }

            policy.AllUsers = request.AllUsers;
            // Group assignments are rebuilt the same way; with AllUsers set the list stays empty.
            policy.GroupAssignments.Clear();

            if(!request.AllUsers)
            {
                Dictionary<int, IdentitySource> identitySourceById = new Dictionary<int, IdentitySource>();

                foreach (var groupAssignment in request.GroupAssignments)
                {
                    // Each identity source is loaded and checked against the policy's organisation
                    // before its groups are used.
                    if (!identitySourceById.TryGetValue(groupAssignment.IdentitySourceId, out var identitySource))
                    {
                        identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(groupAssignment.IdentitySourceId);

                        if (identitySource.OrgId != policy.OrgId)
                            throw new AuthorizationException("You are not permitted to one or more selected group(s) to this policy");
                    }

                    switch (identitySource)
                    {
                        case AzureAdIdentitySource azureAdIdentitySource:
                            // A group is kept only if the Azure AD lookup finds it, and unknown
                            // group ids are dropped without an error. Other identity source types
                            // throw NotSupportedException.
                            if (await _azureADService.GetGroup(azureAdIdentitySource, groupAssignment.Identifier) != null)
                            {
                                policy.GroupAssignments.Add(new LicenseAssignmentPolicyGroupAssignment() { Identifier = groupAssignment.Identifier, IdentitySourceId = groupAssignment.IdentitySourceId });
                            }
                            break;
                        default:
                            throw new NotSupportedException("Identity source type not supported");
                    }
                }
            }

            await _asyncLicenseAssignmentPolicyRepository.UpdateAsync(policy);

        }

        /// <summary>
        /// Creates a policy under the same rules as UpdateLicenseAssignmentPolicy. Permission is
        /// checked as the right to create a top-level resource in the organisation.
        /// </summary>
        public async Task CreateLicenseAssignmentPolicy(LicenseAssignmentPolicyCreateRequest request)
        {
            if (!PermissionsHelper.CanUserCreateTopLevelResourceOrInstallLicense(request.PermissionsClaimValue, request.OrgId, "POL"))
            {
                throw new AuthorizationException("You are not authorized to update this policy");
            }

            // Any existing policy with both AllUsers and AllLicenses blocks creating another one.
            if (request.AllUsers && request.AllLicenses)
            {
                var conflictingPolicy = await _asyncLicenseAssignmentPolicyRepository.FirstOrDefaultAsync(new LicenseAssignmentPolicyAnyUserAnyLicenseByOrgId(request.OrgId));

                if (conflictingPolicy != null)
                    throw new ArgumentException($"A Policy ({conflictingPolicy.Name}) with All Licenses and All Users set to true already exists");
            }

            var licenseAssignmentPolicy = new LicenseAssignmentPolicy(orgId: request.OrgId, name: request.Name, description: request.Description, status: request.PolicyStatus);

            licenseAssignmentPolicy.AllLicenses = request.AllLicenses;
            licenseAssignmentPolicy.Licenses = new List<License>();

            if (!request.AllLicenses)
            {
                foreach (var licenseId in request.AssignedLicenseIds)
                {
                    var license = await _asyncLicenseRepository.GetByIdAsync(licenseId);

                    if (license == null)
                        throw new ArgumentException($"License with ID {licenseId} not found");

                    if (license.OrgId != licenseAssignmentPolicy.OrgId)
                        throw new AuthorizationException("You are not permitted assign to one or more of the selected licenses to this policy");

                    licenseAssignmentPolicy.Licenses.Add(license);
                }
            }

            licenseAssignmentPolicy.AllUsers = request.AllUsers;
            licenseAssignmentPolicy.GroupAssignments = new List<LicenseAssignmentPolicyGroupAssignment>();

            if (!request.AllUsers)
            {
                Dictionary<int, IdentitySource> identitySourceById = new Dictionary<int, IdentitySource>();

                foreach(var groupAssignment in request.GroupAssignments)
                {
                    if(!identitySourceById.TryGetValue(groupAssignment.IdentitySourceId, out var identitySource))
                    {
                        identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(groupAssignment.IdentitySourceId);

                        if (identitySource.OrgId != licenseAssignmentPolicy.OrgId)
                            throw new AuthorizationException("You are not permitted to one or more of the selected groups to this policy");
                    }
                    
                    switch (identitySource)
                    {
                        case AzureAdIdentitySource azureAdIdentitySource:
                            if (await _azureADService.GetGroup(azureAdIdentitySource, groupAssignment.Identifier) != null)
                            {
                                licenseAssignmentPolicy.GroupAssignments.Add(new LicenseAssignmentPolicyGroupAssignment() { Identifier =groupAssignment.Identifier, IdentitySourceId = groupAssignment.IdentitySourceId});
                            }
                            break;
                        default:
                            throw new NotSupportedException("Identity source type not supported");
                    }
                }
            }

            await _asyncLicenseAssignmentPolicyRepository.AddAsync(licenseAssignmentPolicy);
        }

        /// <summary>
        /// Reads a retention license's extra days from its TokenLimit field. The result is 0 when
        /// the key has expired or its SystemId is not the local device id, which is the only
        /// machine id used here.
        /// </summary>
        private int GetMaximumExtraLogRetentionDayCount(License activityLogRetentionLicense)
        {
            int numberOfExtraDaysOfRetention = 0;

            var licenseInstallationKeyData = GetLicenseInstallationKeyDataFromEncryptedBase64String(activityLogRetentionLicense.LicenseInstallationKey);

            var machineId = GetMachineId();

            if (licenseInstallationKeyData.LicExpDate > DateTime.UtcNow && licenseInstallationKeyData.SystemId == machineId)
            {
                numberOfExtraDaysOfRetention = licenseInstallationKeyData.TokenLimit;
            }

            return numberOfExtraDaysOfRetention;
        }

        /// <summary>
        /// Returns the expiry date of the license whose loss first makes the licensed total smaller
        /// than the token count, or null if that never happens. Example: limit 100 from 60 and 40
        /// with 90 tokens gives spare 10. If the 40 expires first, spare becomes -30 and that key's
        /// LicExpDate is returned. If the count already exceeds the limit, the earliest unexpired
        /// license's date is returned.
        /// </summary>
        private DateTime? DateTokenLimitFallingBelowTokenCount(int numberOfTokensInStores, LicenseType licenseType, int tokenLimitForLicenseType, IReadOnlyList<License> licenses)
        {
            DateTime? dateFallingBelowLicenseRequirement = null;

            int spareLicenses = tokenLimitForLicenseType - numberOfTokensInStores;

            // Unlike the email check there is no 30-day window. Every unexpired license of the
            // type counts, including licenses bound to another machine.
            foreach (var license in licenses.Where(x => x.LicenseType == licenseType && x.ExpiryDate > DateTime.UtcNow).OrderBy(x => x.ExpiryDate).ToList())
            {
                var licenseInstallationKeyData = GetLicenseInstallationKeyDataFromEncryptedBase64String(license.LicenseInstallationKey);

                spareLicenses -= licenseInstallationKeyData.TokenLimit;


                if (spareLicenses < 0)
                {
                    dateFallingBelowLicenseRequirement = licenseInstallationKeyData.LicExpDate;
                    break;
                }
            }

            return dateFallingBelowLicenseRequirement;
        }

        /// <summary>
        /// Sums TokenLimit over licenses whose decoded type matches and whose key is unexpired and
        /// bound to the resolved machine id. Only UC and CAC have app-name overrides; other types
        /// always use the local device id. Example: two CAC keys of 50 and 25 for this machine,
        /// with the second expired, give 50.
        /// </summary>
        private int GetTokenLimitFromLicenses(Organisation organisation, IReadOnlyList<License> licenses, LicenseType licenseType, bool useDbValueForUcMachineId, bool useDbValueForCacMachineId)
        {
            int tokenLimit = 0;

            foreach (var license in licenses)
            {
                // Every license in the list is decoded and signature-checked, including those of
                // other types, so one bad stored key makes the whole sum throw.
                var licenseInstallationKeyData = GetLicenseInstallationKeyDataFromEncryptedBase64String(license.LicenseInstallationKey);

                var licenseKeyData = GetLicenseKeyDataFromLicenseKey(licenseInstallationKeyData.LicenseKey);

                if (licenseKeyData.LicenseType == licenseType)
                {
                    String machineId = GetMachineId();

                    if (licenseKeyData.LicenseType == LicenseType.UserConsole && useDbValueForUcMachineId)
                    {
                        machineId = organisation.UcAppName;
                    }

                    if (licenseKeyData.LicenseType == LicenseType.CustomerAdministrationConsole && useDbValueForCacMachineId)
                    {
                        machineId = organisation.CacAppName;
                    }

                    // This throws only when a license of the requested type exists; an
                    // organisation with none returns 0 even if its app name is blank.
                    if (String.IsNullOrWhiteSpace(machineId))
                    {
                        throw new ArgumentException("Unknown machine ID");
                    }

                    if (licenseInstallationKeyData.LicExpDate > DateTime.UtcNow && licenseInstallationKeyData.SystemId == machineId)
                    {
                        tokenLimit += licenseInstallationKeyData.TokenLimit;
                    }
                }
            }

            return tokenLimit;
        }

        /// <summary>
        /// Validates an installation key and stores it as a License row for the organisation.
        /// Checks run in this order: signature and decoding, installation-key expiry, license
        /// expiry, license type, machine-id match, then reuse of the same license key.
        /// </summary>
        private async Task AddLicenseToDatabase(String licenseInstallationKeyEncString, int orgId, bool useDbValueForUcMachineId, bool useDbValueForCacMachineId, string CacAppNameFromSacConfig, string UcAppNameFromSacConfig)
        {
            Organisation organisation = await _asyncOrganisationRepository.GetByIdAsync(orgId);

            var licenseInstallationKeyData = GetLicenseInstallationKeyDataFromEncryptedBase64String(licenseInstallationKeyEncString);

            // InsExpDate limits how long the installation key may be installed. LicExpDate is the
            // license's own end date and is what later limit checks compare against.
            if (licenseInstallationKeyData.InsExpDate < DateTime.UtcNow)
                throw new ArgumentException("License Installation Key has expired");

            if (licenseInstallationKeyData.LicExpDate < DateTime.UtcNow)
                throw new ArgumentException("License has expired");

            var licenseKeyData = GetLicenseKeyDataFromLicenseKey(licenseInstallationKeyData.LicenseKey);

            if (licenseKeyData.LicenseType != LicenseType.CustomerAdministrationConsole && licenseKeyData.LicenseType != LicenseType.UserConsole && licenseKeyData.LicenseType != LicenseType.ActivityLogRetention && licenseKeyData.LicenseType != LicenseType.MfaUserLicense)
                throw new ArgumentException("Incorrect license key type!");

            String machineId = GetMachineId();

            // UC keys may take the stored UcAppName and then the configured UC name. CAC,
            // retention and MFA keys may take the stored CacAppName and then the configured CAC
            // name. Each fallback applies only when the earlier value is blank.
            if (licenseKeyData.LicenseType == LicenseType.UserConsole && useDbValueForUcMachineId)
            {
                machineId = organisation.UcAppName;
            }

            if(String.IsNullOrWhiteSpace(machineId) && licenseKeyData.LicenseType == LicenseType.UserConsole)
            {
                machineId = UcAppNameFromSacConfig;
            }

            if ((licenseKeyData.LicenseType == LicenseType.CustomerAdministrationConsole || licenseKeyData.LicenseType == LicenseType.ActivityLogRetention || licenseKeyData.LicenseType == LicenseType.MfaUserLicense) && useDbValueForCacMachineId)
            {
                machineId = organisation.CacAppName;
            }

            if (String.IsNullOrWhiteSpace(machineId))
            {
                if (licenseKeyData.LicenseType == LicenseType.CustomerAdministrationConsole || licenseKeyData.LicenseType == LicenseType.ActivityLogRetention || licenseKeyData.LicenseType == LicenseType.MfaUserLicense)
                {
                        machineId = CacAppNameFromSacConfig;
                }
            }


            if (String.IsNullOrWhiteSpace(machineId))
            {
                throw new ArgumentException("Unknown machine ID");
            }

            // The key must have been issued for exactly this machine id; a key issued for any
            // other id is rejected.
            if (licenseInstallationKeyData.SystemId != machineId)
                throw new ArgumentException("License key does not match system!");

            // The stored limit comes from the license key, while limit checks elsewhere read
            // TokenLimit from the decoded installation key.
            var license = new License(orgId, licenseInstallationKeyData.LicExpDate, licenseKeyData.TokenLimit, licenseInstallationKeyEncString, licenseInstallationKeyData.LicenseKey, licenseKeyData.LicenseType);

            // The reuse check is per organisation and runs before any deletion below, so a
            // rejected key leaves existing licenses intact.
            if (await HasLicenseKeyAlreadyBeenUsed(orgId, licenseInstallationKeyData.LicenseKey))
                throw new ArgumentException("License key has already been used!");

            // Retention licenses replace each other. All existing ones for the organisation are
            // deleted first, so this path leaves at most one.
            if (license.LicenseType == LicenseType.ActivityLogRetention)
            {
                //Remove existing licenses
                var licenseSpecification = new LicenseByOrgIdSpecification(organisation.OrgId);
                IReadOnlyList<License> licenses = await _asyncLicenseRepository.ListAsync(licenseSpecification);

                foreach (License licenseToRemove in licenses.Where(x => x.LicenseType == LicenseType.ActivityLogRetention))
                {
                    await _asyncLicenseRepository.DeleteAsync(licenseToRemove);
                }
            }

            await _asyncLicenseRepository.AddAsync(license);
        }

        /// <summary>
        /// Decodes every stored license of the organisation and compares license keys trimmed and
        /// lower-cased. Example: a stored "ab12-CD34 " matches "AB12-cd34". Keys stored for other
        /// organisations are not checked.
        /// </summary>
        private async Task<bool> HasLicenseKeyAlreadyBeenUsed(int orgId, String licenseKey)
        {
            bool result = false;

            var licenseSpecification = new LicenseByOrgIdSpecification(orgId);
            IReadOnlyList<License> licenses = await _asyncLicenseRepository.ListAsync(licenseSpecification);

            foreach (License license in licenses)
            {
                String licKey = GetLicenseInstallationKeyDataFromEncryptedBase64String(license.LicenseInstallationKey).LicenseKey;

                if (licKey.ToLower().Trim() == licenseKey.ToLower().Trim())
                {
                    result = true;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the request code for online installation. The XML payload is RC4-encrypted under
        /// a key derived from 16 fresh random bytes. Those bytes are RSA-encrypted with the
        /// embedded certificate's public key and placed in front, so only the holder of the
        /// matching private key can recover the payload. The result is base64 of the RSA block
        /// followed by the ciphertext.
        /// </summary>
        private string GetLirc(string systemId, string machineId, String licenseKey)
        {
            // Serialise the Data
            string inputData = "<?xml version=\"1.0\"?>" +
                    "<lirc>" +
                        "<system_id>" + systemId + "</system_id>" +
                        "<machine_id>" + machineId + "</machine_id>" +
                        "<licence_key>" + licenseKey + "</licence_key>" +
                    "</lirc>";

            // A fresh seed on each call, so the same key and machine give a different code every
            // time.
            byte[] rc4key = GetRandomByteArray(16);
            byte[] encrsak = DoRSAEncrypt(rc4key);
            // The RC4 key is derived from the seed with GetByteKey, so the receiver must apply the
            // same derivation after RSA decryption.
            byte[] keyBytes = GetByteKey(rc4key);

            RC4Engine rc4 = new RC4Engine();
            KeyParameter kp = new KeyParameter(keyBytes);
            rc4.Init(true, kp);

            byte[] inputBytes = Encoding.UTF8.GetBytes(inputData);
            byte[] encbuf = new byte[inputBytes.Length];
            // RC4 is a stream cipher, so the ciphertext is exactly as long as the UTF-8 payload.
            rc4.ProcessBytes(inputBytes, 0, inputBytes.Length, encbuf, 0); // encrypt the data

            //Create the lirc
            byte[] lirc = new byte[encrsak.Length + encbuf.Length];
            // The RSA block's length depends on the certificate's key size, and the receiver
            // splits the code at that length.
            Array.Copy(encrsak, 0, lirc, 0, encrsak.Length);
            Array.Copy(encbuf, 0, lirc, encrsak.Length, encbuf.Length);

            //Convert to BASE64
            return Convert.ToBase64String(lirc);
        }

        /// <summary>
        /// Reverses a stored or downloaded installation key. The first 128 bytes are an RSA
        /// signature over the MD5 hash of the remaining bytes, and the remaining bytes are
        /// RC4-encrypted XML. Example: a 400-byte input gives a 128-byte signature and 272 bytes of
        /// ciphertext. Input that is not base64 throws FormatException, and input shorter than 128
        /// bytes fails when the payload array is sized.
        /// </summary>
        private LicenseInstallationKeyData GetLicenseInstallationKeyDataFromEncryptedBase64String(String licenseInstallationKeyEncryptedBase64String)
        {
            // Deserialise the license key
            byte[] licenseData = Convert.FromBase64String(licenseInstallationKeyEncryptedBase64String);

            // Extract the sig
            byte[] signature = new byte[128];
            byte[] licArray = new byte[licenseData.Length - 128];
            Array.Copy(licenseData, signature, 128);
            Array.Copy(licenseData, 128, licArray, 0, licArray.Length);

            // Create the hash of the serialised data
            byte[] hash = new byte[16];
            using (MD5 md5 = MD5.Create())
            {
                // The hash covers the encrypted bytes, so the signature can be checked without
                // relying on the decrypted text.
                hash = md5.ComputeHash(licArray);
            }

            // Convert String to a bytearray
            byte[] custBytes = GetByteKey(Convert.FromBase64String("PLACEHOLDER+KEY="));

            // Create the key
            RC4Engine engine = new RC4Engine();
            // Fixed key material shared with GetLicenseKeyDataFromLicenseKey, passed through the
            // same GetByteKey derivation as the request key.
            KeyParameter kp = new KeyParameter(custBytes);
            // RC4 encryption and decryption are the same keystream XOR, so initialising for
            // encryption also decrypts.
            engine.Init(true, kp);

            // Decrypt the serialised data
            byte[] decLic = new byte[licArray.Length];
            engine.ProcessBytes(licArray, 0, licArray.Length, decLic, 0);

            // Verify the signature
            if (!VerifySignature(hash, signature))
            {
                // A mismatch throws a plain Exception, not ArgumentException, so InstallLicense
                // reports it through its generic handler.
                throw new System.Exception("Invalid signature");
            }

            // Extract the xml doc
            var licDoc = new XmlDocument();
            // Clearing the resolver stops the parser from fetching external entities or DTDs.
            licDoc.XmlResolver = null;
            licDoc.LoadXml(System.Text.Encoding.UTF8.GetString(decLic));

            var licenseKeyData = GetLicenseKeyDataFromLicenseKey(licDoc.SelectSingleNode("/licence/licKey").InnerText);

            // LicenseInstallationKeyData is built from the parsed document and supplies the fields
            // read elsewhere, such as LicenseKey, SystemId, MachineId, TokenLimit, LicExpDate and
            // InsExpDate.
            return new LicenseInstallationKeyData(licDoc);
        }

        /// <summary>
        /// Cryptographically strong random bytes from the platform generator.
        /// </summary>
        private byte[] GetRandomByteArray(int length)
        {
            return RandomNumberGenerator.GetBytes(length);
        }

        /// <summary>
        /// Encrypts the given bytes, here the RC4 seed, with the certificate's RSA public key and
        /// PKCS#1 v1.5 padding. The input must fit in a single RSA block.
        /// </summary>
        private byte[] DoRSAEncrypt(byte[] cipherText)
        {
            // Setup the certificate
            var importCert = new X509Certificate2(X509CertificateByteArray);
            RSA publicKey = importCert.GetRSAPublicKey();

            // Encrypt the data
            return publicKey.Encrypt(cipherText, RSAEncryptionPadding.Pkcs1);
        }

        /// <summary>
        /// Applies the certificate's public key to the 128-byte signature with raw RSA, which
        /// removes no padding. It takes the last 16 bytes of the result and compares them byte by
        /// byte with the MD5 hash; any difference makes the signature invalid.
        /// </summary>
        private bool VerifySignature(byte[] hash, byte[] signature)
        {
            bool isValid = true;

            // Verify the signature
            X509CertificateParser x509Parser = new X509CertificateParser();
            Org.BouncyCastle.X509.X509Certificate x509 = x509Parser.ReadCertificate(X509CertificateByteArray);
            RsaEngine rsa = new RsaEngine();
            rsa.Init(false, x509.GetPublicKey());
            byte[] result = rsa.ProcessBlock(signature, 0, 128);

            // Verify the signature
            byte[] result2 = new byte[16];
            // Only the final 16 bytes of the recovered block take part in the comparison.
            Array.Copy(result, result.Length - 16, result2, 0, 16);

            // Compare the hash and the decrypted signature
            if (result2.Length == 16 && hash.Length == 16)
            {
                for (int i = 0; i < 16; i++)
                {
                    if (result2[i] != hash[i])
                    {
                        isValid = false;
                        break;
                    }
                }
            }
            else
            {
                isValid = false;
            }

            return isValid;
        }

        /// <summary>
        /// Derives a 16-byte RC4 key from the input bytes and a fixed salt using MD5. It hashes key
        /// then salt, hashes that digest twice more, and keeps the first 16 bytes. An MD5 digest is
        /// 16 bytes, so one pass of the outer loop fills the whole output. A null input throws
        /// ArgumentException.
        /// </summary>
        private byte[] GetByteKey(byte[] inputKey)
        {
            byte[] salt = Encoding.UTF8.GetBytes("12345678");
            if (inputKey == null)
            {
                throw new ArgumentException("rsa key cannot be null");
            }
            // use incrementalHash to utilise platform specific implementations where available
            byte[] data = new byte[64];
            int numBytes;
            int trys = 0;
            int count;
            int lenHash;
            int outputOffset = 0;
            IncrementalHash hash = null;
            int outputLen = 16;
            byte[] output = new byte[outputLen];
            numBytes = 0;
            try
            {
                hash = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
                do
                {
                    // currently using (ba + key + salt) algo.
                    if (trys++ > 0)
                    {
                        hash.AppendData(data);
                    }
                    hash.AppendData(inputKey);
                    if (salt != null)
                    {
                        hash.AppendData(salt);
                    }
                    data = hash.GetHashAndReset();
                    lenHash = data.Length;
                    count = 1;
                    // Two more MD5 rounds over the digest, three in all: MD5(MD5(MD5(key +
                    // salt))).
                    for (; count < 3; count++)
                    {
                        hash.AppendData(data);
                        data = hash.GetHashAndReset();
                        lenHash = data.Length;
                    }
                    count = 0;
                    if (outputLen > 0)
                    {
                        // Copies digest bytes until the output is full or the digest is used up.
                        // With a 16-byte output and a 16-byte digest, both happen at the same
                        // time.
                        while (true)
                        {
                            if (outputLen == 0 || count == lenHash)
                            {
                                break;
                            }
                            if (output != null)
                            {
                                output[outputOffset++] = data[count];
                            }
                            outputLen--;
                            count++;
                        }
                    }
                }
                while (outputLen != 0 || numBytes != 0);
            }
            finally
            {
                hash?.Dispose();
            }
            return output;
        }
        /// <summary>
        /// Parses the licensing server's reply without resolving external resources. Any parse
        /// error becomes a plain Exception with a fixed message, which InstallLicense reports
        /// through its generic handler.
        /// </summary>
        private XmlDocument GetXmlDocFromXmlString(string xmlString)
        {
            try
            {
                var doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xmlString);
                return doc;
            }
            catch
            {
                throw new Exception("Unable to process server response");
            }
        }

        /// <summary>
        /// Unpacks a license key. Dashes are removed, the hex digits become bytes, and the bytes
        /// are RC4-decrypted with the same derived fixed key as installation keys. Decrypted byte 0
        /// is a version, bytes 1 to 2 a little-endian license type, byte 3 a trial flag, and bytes
        /// 4 to 7 a little-endian token limit. Example: bytes 4 to 7 of 64 00 00 00 give a limit of
        /// 100.
        /// </summary>
        private LicenseKeyData GetLicenseKeyDataFromLicenseKey(String licenseKey)
        {
            LicenseKeyData licenseKeyData = new LicenseKeyData();

            // Convert the license key to a byte array
            byte[] licenseData = StringToByteArray(licenseKey.Replace("-", ""));

            // Convert String to a bytearray
            byte[] custBytes = GetByteKey(Convert.FromBase64String("PLACEHOLDER+KEY="));

            // Create the key
            RC4Engine engine = new RC4Engine();
            KeyParameter kp = new KeyParameter(custBytes);
            engine.Init(true, kp);

            // Decrypt the serialised data
            byte[] decLic = new byte[licenseData.Length];
            engine.ProcessBytes(licenseData, 0, licenseData.Length, decLic, 0);

            // A key that decrypts to fewer than 8 bytes throws IndexOutOfRangeException on these
            // reads.
            licenseKeyData.ByteVersion = decLic[0];
            licenseKeyData.LicenseType = (LicenseType)(((decLic[2] & 0xff) << 8) + (decLic[1] & 0xff));
            licenseKeyData.IsTrial = (decLic[3] != 0);
            // Byte 7 is shifted into the sign bit, so a top byte of 0x80 or more yields a negative
            // limit.
            licenseKeyData.TokenLimit = ((decLic[7] & 0xff) << 24) + ((decLic[6] & 0xff) << 16) + ((decLic[5] & 0xff) << 8) + (decLic[4] & 0xff);

            return licenseKeyData;
        }


        /// <summary>
        /// Turns pairs of hex digits into bytes, so "0A1b" becomes { 0x0A, 0x1B }. An odd-length
        /// string fails on its last character because Substring(x, 2) runs past the end, and a
        /// non-hex pair throws FormatException.
        /// </summary>
        public static byte[] StringToByteArray(String hex)
        {
            return Enumerable.Range(0, hex.Length)
                     .Where(x => x % 2 == 0)
                     .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                     .ToArray();
        }

        /// <summary>
        /// This machine's id, from its machine name, OS version and user name.
        /// </summary>
        public string GetMachineId()
        {
            // Any change in machine name, OS version or user name changes this id. Keys bound to
            // the old id then fail the SystemId and MachineId comparisons, unless the
            // organisation's stored app name is used instead.
            return new DeviceIdBuilder().AddMachineName().AddOsVersion().AddUserName().ToString();
        }
    }
}
