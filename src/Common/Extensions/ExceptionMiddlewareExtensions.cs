using ApplicationCore.Common.Middlewares;
using Microsoft.AspNetCore.Builder;

namespace ApplicationCore.Common.Extensions
{
    /// <summary>
    /// Registration helper for ExceptionMiddleware.
    /// </summary>
    public static class ExceptionMiddlewareExtensions
    {
        /// <summary>
        /// Adds Global Custom Exception Handling Middleware
        /// </summary>
        /// <param name="builder">WebApplication</param>
        public static IApplicationBuilder UseCustomException(this IApplicationBuilder builder)
        {
            // Pipeline order matters: only middleware registered after this runs inside its
            // handling.
            return builder.UseMiddleware<ExceptionMiddleware>();
        }
    }
}
