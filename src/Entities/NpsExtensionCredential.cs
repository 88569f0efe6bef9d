namespace ApplicationCore.Entities;

public class NpsExtensionCredential
{
}
