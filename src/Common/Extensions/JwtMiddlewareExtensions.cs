/*
 * Adds JwtMiddleware to the pipeline, passing the secret as its constructor argument after the
 * RequestDelegate.
 */
using ApplicationCore.Common.Middlewares;
using Microsoft.AspNetCore.Builder;

namespace ApplicationCore.Common.Extensions
{
    public static class JwtMiddlewareExtensions
    {
        public static IApplicationBuilder UseCustomJwt(this IApplicationBuilder builder, string secret)
        {
            return builder.UseMiddleware<JwtMiddleware>(secret);
        }
    }
}
