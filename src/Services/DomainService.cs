/*
 * Checks whether a fully qualified domain name is already stored and links an existing application
 * to an existing domain. DoesFqdnExist validates its input by throwing and then counts matching
 * domains. AssignApplication loads both entities, checks two permissions and adds an
 * ApplicationDomain link row. It reports every outcome as a result object rather than letting an
 * exception escape.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Specifications;

namespace ApplicationCore.Services
{
    public class DomainService : IDomainService
    {
        private readonly IAsyncRepository<Domain> _asyncDomainRepository;
        private readonly IAsyncRepository<Application> _asyncApplicationRepository;
        /// <summary>
        /// Join-entity repository; AssignApplication records the link here rather than changing the
        /// Domain or Application rows.
        /// </summary>
        private readonly IAsyncRepository<ApplicationDomain> _asyncApplicationDomainRepository;

        public DomainService(
            IAsyncRepository<Domain> asyncDomainRepository, 
            IAsyncRepository<Application> asyncApplicationRepository, 
            IAsyncRepository<ApplicationDomain> asyncApplicationDomainRepository)
        {
            _asyncDomainRepository = asyncDomainRepository;
            _asyncApplicationRepository = asyncApplicationRepository;
            _asyncApplicationDomainRepository = asyncApplicationDomainRepository;
        }

        public async Task<bool> DoesFqdnExist(string fqdn)
        {
            // Null, empty and whitespace-only input are rejected first, so fqdn is non-null when
            // Contains runs below.
            if (string.IsNullOrWhiteSpace(fqdn)) 
            { 
                throw new ArgumentException("Domain cannot be null or empty!");
            }

            // Only the space character and @ are rejected; for example "a b" and "user@host"
            // throw, while any other non-blank string reaches the query.
            if (fqdn.Contains(" ") || fqdn.Contains("@"))
            {
                throw new ArgumentException("Domain cannot contain any spaces or @ chracters");
            }

            var specification = new DomainByFqdnSpecification(fqdn);
            
            // Any count of one or more yields true, so several matching rows still give true.
            return await _asyncDomainRepository.CountAsync(specification) >= 1;
        }

        public async Task<AssignApplicationDomainResult> AssignApplication(AssignApplicationDomainRequest request)
        {
            // Every ArgumentException thrown here, including the permission failure, becomes a
            // failed result carrying its own message; any other exception gets a fixed message
            // instead.
            try
            {
                var domain = await _asyncDomainRepository.GetByIdAsync(request.DomainId);

                if(domain is null)
                {
                    throw new ArgumentException("Assignment Failed! Domain does not exist!");
                }

                var app = await _asyncApplicationRepository.GetByIdAsync(request.ApplicationId);
                if(app is null)
                {
                    throw new ArgumentException("Assignment Failed! Application does not exist");
                }
                // Check if current user has the required permissions
                if(!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, app, "AD")
                    || !await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, domain, "AAPP"))
                {
                    throw new ArgumentException("Assignment Failed! You do not have the required permission(s) to assign this Application to this Domain");
                }

                // ApplicationId is taken from the loaded entity, which was fetched by
                // request.ApplicationId.
                ApplicationDomain newApp = new ApplicationDomain()
                {
                    DomainId = request.DomainId,
                    ApplicationId = app.ApplicationId
                };

                await _asyncApplicationDomainRepository.AddAsync(newApp);

                return new AssignApplicationDomainResult() { Success = true };
            }
            catch (ArgumentException ex)
            {
                return new AssignApplicationDomainResult() { Success = false, ErrorMessage = ex.Message };

            }
            catch(Exception)
            {
                return new AssignApplicationDomainResult() { Success = false, ErrorMessage = "An unexpected error occured whilst trying to assign the application to the agent" };

            }
        }
    }
}
