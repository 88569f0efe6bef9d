namespace ApplicationCore.Requests;

public class UpdateWebWorkflowUICustomisationRequest
{
}
