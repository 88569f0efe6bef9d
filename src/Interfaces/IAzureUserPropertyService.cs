/*
 * Looks up display names by JSON property name, either singly or as a whole dictionary.
 */
namespace ApplicationCore.Interfaces;

public interface IAzureUserPropertyService
{
    string GetDisplayNameByJsonPropertyName(string jsonPropertyName);
    Dictionary<string, string> GetDisplayNameByJsonPropertyNameMap();
}
