namespace ApplicationCore.Entities;

public class WebWorkflowUICustomisation
{
}
