/*
 * Registers the CSP middleware on the application pipeline through a single chainable extension
 * call.
 */
using Microsoft.AspNetCore.Builder;

namespace DormeTix.ContentSecurityPolicy.Middleware;

public static class SecurityPolicyMiddlewareExtension
{
    public static IApplicationBuilder UseDormeTixSecurityPolicy(this IApplicationBuilder app)
    {
        app.UseMiddleware<SecurityPolicyMiddleware>();

        return app;
    }
}
