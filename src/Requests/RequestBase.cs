/*
 * Abstract base for the requests here that record who made them, which service type they target
 * and an optional key vault id.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public abstract class RequestBase
    {
        /// <summary>
        /// azureKeyVaultId defaults to null, so subclasses that pass only three arguments leave
        /// AzureKeyVaultId null.
        /// </summary>
        public RequestBase(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest, int? azureKeyVaultId = null)
        {
            ServiceType = serviceType;
            NameOfUserMakingRequest = nameOfUserMakingRequest;
            UserIdMakingRequest = userIdMakingRequest;
            AzureKeyVaultId = azureKeyVaultId;
        }
        /// <summary>
        /// Not set by the constructor, so it stays null unless a subclass or caller assigns it.
        /// </summary>
        public string RequestId { get; set; }
        public string PermissionsClaimValue { get; set; }
        public string UserIdMakingRequest { get; set; }
        public int? AzureKeyVaultId { get; set; }
        public ServiceType ServiceType { get; set; }
        public string NameOfUserMakingRequest { get; set; }
    }
}
