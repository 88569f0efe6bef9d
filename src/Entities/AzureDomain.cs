/*
 * Domain object with only the inherited Id and no fields of its own.
 */
namespace ApplicationCore.Entities;

public class AzureDomain : AzureAdObject
{
}
