/*
 * Carries only the user id; the constructor forwards the requester's service type, name and id to
 * RequestBase, with no key vault id.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

/// <summary>
/// Deletes the local user UserId.
/// </summary>
public class UserDeletionRequest : RequestBase
{
    public UserDeletionRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
        : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
    {
    }

    public int UserId { get; set; }
}
