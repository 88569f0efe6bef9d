namespace ApplicationCore.Entities;

public class Mschapv2WorkflowStepResponse
{
}
