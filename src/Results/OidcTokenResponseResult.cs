/*
 * Maps a token endpoint JSON response. JsonPropertyName binds snake_case names such as
 * access_token and expires_in to these properties, and ExpiresIn is an integer count.
 */
using System.Text.Json.Serialization;

namespace ApplicationCore.Results
{
    public class OidcTokenResponseResult
    {
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; }

        [JsonPropertyName("token_type")]
        public string TokenType { get; set; }

        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; }

        [JsonPropertyName("id_token")]
        public string IdToken { get; set; }
    }
}
