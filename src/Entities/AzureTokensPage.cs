/*
 * One page of tokens; SkipToken marks where the next page starts.
 */
namespace ApplicationCore.Entities;

public class AzureTokensPage
{
    public string SkipToken { get; set; }
    public List<AzureToken> Items { get; set; }
}
