/*
 * Authenticates each request from a bearer token and rewrites its JSON body around the result.
 * With a token, AttachUserToContext validates it against the symmetric secret, builds AuthData
 * from its claims, stores it in HttpContext.Items and injects it into the body as an "Auth"
 * property. Without a token, or when validation fails before AuthData is stored,
 * RemoveAuthFromBody strips any client-sent "Auth" property from JSON bodies. Both paths buffer
 * the body and leave it rewound or replaced, so later readers see it whole.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Text;
using ApplicationCore.Common.Data;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Http;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace ApplicationCore.Common.Middlewares
{
    public class JwtMiddleware
    {
        private readonly RequestDelegate _next;

        private string _secret;
        public JwtMiddleware(RequestDelegate next, string secret)
        {
            _next = next;
            _secret = secret;
        }
        public async Task Invoke(HttpContext context)
        {
            // For "Bearer abc" this yields "abc"; a header without a space is used whole, and an
            // empty header gives "", which fails validation and reaches the stripping path.
            var token = context.Request.Headers["Authorization"].FirstOrDefault()?.Split(" ").Last();
            if (token != null)
                await AttachUserToContext(context, token);
            else
                await RemoveAuthFromBody(context.Request);

            // Reached after either path; an invalid token is not rejected here, it only leaves no
            // AuthData in Items.
            await _next(context);
        }
        /// <summary>
        /// Removes every top-level property named Auth in any letter case, e.g. both "auth" and
        /// "AUTH", and reports whether any existed; nested objects are not searched.
        /// </summary>
        private static bool RemoveAuthProperties(JObject jObj)
        {
            var props = jObj.Properties()
                .Where(p => string.Equals(p.Name, "Auth", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Removal runs over the copied list, because removing while enumerating Properties()
            // directly would invalidate the enumerator.
            foreach (var prop in props)
                prop.Remove();
            return props.Count > 0;
        }
        /// <summary>
        /// Only JSON content types are touched; other bodies pass through unread.
        /// </summary>
        private static async Task RemoveAuthFromBody(HttpRequest request)
        {
            if (!request.HasJsonContentType())
                return;
            request.EnableBuffering();
            var content = await new StreamReader(request.Body, leaveOpen: true).ReadToEndAsync();
            // Rewound before parsing, so when parsing fails or no Auth property exists the
            // original bytes are still read from the start.
            request.Body.Position = 0;
            try
            {
                // Only a top-level object is rewritten; arrays and scalars stay as sent, and empty
                // or malformed bodies make Parse throw into the catch, keeping the rewound
                // original.
                if (JToken.Parse(content) is JObject jObj && RemoveAuthProperties(jObj))
                {
                    // The new stream starts at position 0 and holds the object without Auth, e.g.
                    // {"a":1,"auth":2} becomes {"a":1}.
                    request.Body = new MemoryStream(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(jObj)));
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Any failure in validation or claim reading lands in the outer catch, where the body is
        /// cleaned only if AuthData was not yet stored.
        /// </summary>
        private async Task AttachUserToContext(HttpContext context, string token)
        {
            try
            {
                var tokenHandler = new JwtSecurityTokenHandler();
                var key = Encoding.ASCII.GetBytes(_secret);
                SecurityToken validatedToken;
                // Throws on a bad signature, a malformed token or expiry; issuer and audience are
                // not checked.
                tokenHandler.ValidateToken(token, new TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(key),
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    // set clockskew to zero so tokens expire exactly at token expiration time (instead of 5 minutes later)
                    ClockSkew = TimeSpan.Zero
                }, out validatedToken);

                var jwtToken = (JwtSecurityToken)validatedToken;
                var authData = new AuthData();
                // Every claim must be present: First throws on a missing one and long.Parse on a
                // non-numeric id, both before Items is set.
                authData.Id = long.Parse(jwtToken.Claims.First(x => x.Type == "id").Value);
                authData.UserType = jwtToken.Claims.First(x => x.Type == "userType").Value;
                authData.Name = jwtToken.Claims.First(x => x.Type == "name").Value;
                // The claim holds a JSON array string, e.g. ["a","b"] becomes a two-item list.
                authData.Permissions = JsonConvert.DeserializeObject<List<string>>(jwtToken.Claims.First(x => x.Type == "permissions").Value);
                authData.Role = jwtToken.Claims.First(x => x.Type == "role").Value;
                authData.Username = jwtToken.Claims.First(x => x.Type == "username").Value;
                authData.Email = jwtToken.Claims.First(x => x.Type == "email").Value;
                authData.Branch = jwtToken.Claims.First(x => x.Type == "branch").Value;
                // attach user to context on successful jwt validation
                context.Items["AuthData"] = authData;
                // AuthData is already in Items from here on, so a later exception skips the
                // body-cleaning fallback.
                var request = context.Request;              
                // Buffering lets the original bytes be rewound when the body is not rewritten.
                request.EnableBuffering();
                var stream = request.Body;
                // The body is read with buffering, so every path below assigns request.Body.
                var originalContent = await new StreamReader(stream, leaveOpen: true).ReadToEndAsync();

                // Stays true while stream still refers to the buffered original, which
                // ReadToEndAsync left at its end.
                bool notModified = true;
                try
                {
                    // An empty or whitespace body counts as an empty object, so a request without
                    // a body still receives {"Auth":{...}}.
                    if (string.IsNullOrEmpty(originalContent.Trim()))
                    {
                        originalContent = "{}";
                    }
                    // Arrays, scalars and malformed JSON throw here; the inner catch leaves
                    // notModified true so the original bytes are restored.
                    var jObj = JObject.Parse(originalContent);
                    if (jObj != null)
                    {
                        var jAuthData = JObject.FromObject(authData);
                        // Clearing first matters because JObject.Add throws on a duplicate name,
                        // and no client value survives beside the token-derived one.
                        RemoveAuthProperties(jObj);
                        jObj.Add(new JProperty("Auth", jAuthData));
                        var requestContent = new StringContent(JsonConvert.SerializeObject(jObj),
                                                                Encoding.UTF8,
                                                                "application/json");
                        // Swaps in a fresh stream over the serialized JSON, so {"x":1} reaches the
                        // next handler as {"x":1,"Auth":{...}} holding the AuthData fields.
                        stream = await requestContent.ReadAsStreamAsync();
                        notModified = false;
                    }
                }
                catch (Exception)
                {
                }

                // Non-object or unparseable bodies are rewound to their original bytes.
                if (notModified)
                {
                    // Rewinds the buffered original so the next handler reads it from the first
                    // byte.
                    stream.Position = 0;
                }
                request.Body = stream;
            }
            catch (Exception)
            {
                // Failures before AuthData was stored fall back to the no-token path and strip any
                // client-sent Auth property.
                if (!context.Items.ContainsKey("AuthData"))
                    await RemoveAuthFromBody(context.Request);
            }
        }
    }
}
