/*
 * Wraps the rest of the request pipeline and turns any exception it throws into a JSON error
 * response, while requests that finish without throwing pass through untouched.
 */
using System.Net;
using System.Text.Json;
using ApplicationCore.Common.Data;
using ApplicationCore.Exceptions;
using Microsoft.AspNetCore.Http;

namespace ApplicationCore.Common.Middlewares
{
    /// <summary>
    /// Global Custom Exception Handling Middleware: an exception thrown further down the pipeline
    /// becomes a JSON error body { code, message } with the HTTP status of its family.
    /// </summary>
    public class ExceptionMiddleware
    {
        private readonly RequestDelegate _next;

        public ExceptionMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            try
            {
                // Every later middleware and the endpoint run inside this await, so their
                // exceptions land in the catch below.
                await _next(context);
            }
            catch (Exception exception)
            {
                // Arms are tried top to bottom and also match subclasses, so ArgumentNullException
                // gives 400 and any type not listed gives 500.
                var (status, code) = exception switch
                {
                    KeyNotFoundException => (HttpStatusCode.NotFound, ResponseCode.NotFound),
                    UnauthorizedAccessException => (HttpStatusCode.Unauthorized, ResponseCode.UnAuthorized),
                    AuthorizationException or LicenseException => (HttpStatusCode.Forbidden, ResponseCode.Forbidden),
                    ArgumentException => (HttpStatusCode.BadRequest, ResponseCode.BadRequest),
                    _ => (HttpStatusCode.InternalServerError, ResponseCode.ServerError)
                };
                context.Response.StatusCode = (int)status;
                context.Response.ContentType = "application/json";
                // ResponseCode is cast to int, so the body holds a number, not the enum name.
                await context.Response.WriteAsync(JsonSerializer.Serialize(new { code = (int)code, message = exception.Message }));
            }
        }
    }
}
