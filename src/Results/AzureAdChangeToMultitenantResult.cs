/*
 * Declares an internal result type with no members, so it carries no data.
 */
namespace ApplicationCore.Results;
internal class AzureAdChangeToMultitenantResult
{
}
