/*
 * Tags every log event written during a request with remote_ip. The value comes raw from
 * X-Forwarded-For when that header exists, otherwise from the connection address, which may be
 * null; disposing the pushed property removes the tag once the request finishes.
 */
using Microsoft.AspNetCore.Http;
using Serilog.Context;
using System.Threading.Tasks;

namespace Storefront.Shared.Middlewares;

public class LoggingMiddleware
{
    private readonly RequestDelegate _next;

    public LoggingMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var remoteIp = context.Request.Headers.ContainsKey("X-Forwarded-For")
            ? context.Request.Headers["X-Forwarded-For"].ToString()
            : context.Connection.RemoteIpAddress?.ToString();

        using (LogContext.PushProperty("remote_ip", remoteIp))
        {
            await _next(context);
        }
    }
}
