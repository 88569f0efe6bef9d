namespace ApplicationCore.Entities;

public class AzureAdChangeNotification<T>
{
}
