/*
 * User resource type carrying only the inherited OData type and id.
 */
namespace ApplicationCore.Entities;

public class AzureAdResourceDataUser : AzureAdResourceData
{
}
