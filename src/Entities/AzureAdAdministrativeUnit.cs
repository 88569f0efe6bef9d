/*
 * Adds no members to AzureAdObject, so all its data comes from that base.
 */
namespace ApplicationCore.Entities;

public class AzureAdAdministrativeUnit : AzureAdObject
{
}
