/*
 * Registers one RFID token to a user named by Upn in an identity source. It carries the token
 * store, product, serial and uid, an initial PIN, and its email and change-at-next-login options.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class RfidTokenRegistrationRequest : RequestBase
    {
        /// <summary>
        /// Passes null as the requester's user id to RequestBase, leaving only the name.
        /// </summary>
        public RfidTokenRegistrationRequest(ServiceType serviceType, string nameOfUserMakingRequest)
            :base(serviceType, nameOfUserMakingRequest, null)
        {

        }
        public int IdentitySourceId { get; set; }
        public string Upn { get; set; }
        public string SerialNumber { get; set; }
        public int TokenProductId { get; set; }
        public int TokenStoreId { get; set; }
        public string Uid { get; set; }
        public string Pin { get; set; }
        public bool PinChangeAtNextLogin { get; set; }
        /// <summary>
        /// Nullable, so a registration can arrive without an internal user id.
        /// </summary>
        public int? UserId { get; set; }
        public string Uuid { get; set; }
        public bool EmailPin { get; set; }
        public string Email { get; set; }
        public string EmailName { get; set; }
    }
}
