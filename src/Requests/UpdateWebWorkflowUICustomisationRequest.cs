using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

/// <summary>
/// The create request's fields, applied to the customisation WebWorkflowUICustomisationId.
/// </summary>
public class UpdateWebWorkflowUICustomisationRequest : CreateWebWorkflowUICustomisationRequest
{
    public UpdateWebWorkflowUICustomisationRequest(ServiceType serviceType, string nameOfUserMakingRequest,
        string? userIdMakingRequest) : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
    {
    }

    public int WebWorkflowUICustomisationId { get; set; }
}
