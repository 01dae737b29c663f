/*
 * Adds a Content-Security-Policy header to responses when the configured section is enabled. It
 * picks the back-office policy list for paths under the /umbraco or /install segments and the
 * public list otherwise. It then feeds each policy into a fresh builder seeded with the current
 * request's nonce and writes the built string as the header before passing the request on. When
 * settings are missing or disabled, or when the chosen list is null or empty, the request passes
 * through unchanged.
 */
using Microsoft.AspNetCore.Http;
using DormeTix.ContentSecurityPolicy.Models;
using DormeTix.ContentSecurityPolicy.Services;

namespace DormeTix.ContentSecurityPolicy.Middleware;

public class SecurityPolicyMiddleware
{
    private readonly RequestDelegate _next;
    private readonly IContentSecurityPolicySettingsService _settingsService;
    private readonly INonceService _nonceService;

    public SecurityPolicyMiddleware(
        RequestDelegate next,
        IContentSecurityPolicySettingsService settingsService,
        INonceService nonceService)
    {
        _next = next;
        _settingsService = settingsService;
        _nonceService = nonceService;
    }

    public async Task Invoke(HttpContext context)
    {
        var settings = _settingsService.GetAppSettings();
        if (settings == null || settings.Enabled == false)
        {
            await _next(context);
            return;
        }

        List<SecurityPolicy>? policies = settings.Public?.Restrict?.Policies?.ToList();

        // StartsWithSegments matches whole segments, so "/umbraco/x" matches but "/umbracox" does
        // not.
        if (context.Request.Path.StartsWithSegments(new PathString("/umbraco")))
        {
            policies = settings.Backoffice?.Restrict?.Policies?.ToList();
        }
        else if (context.Request.Path.StartsWithSegments(new PathString("/install")))
        {
            policies = settings.Backoffice?.Restrict?.Policies?.ToList();
        }

        if (policies == null || !policies.Any())
        {
            await _next(context);
            return;
        }

        var builder = new Builders.SecurityPolicyBuilder(true, _nonceService.CspNonce());
        foreach (var policy in policies)
        {
            builder.SetPolicy(policy);
        }

        string policyString = builder.Build();

        if (!string.IsNullOrWhiteSpace(policyString))
        {
            // Removing first leaves a single header value rather than adding a second one next to
            // a value set earlier in the pipeline.
            context.Response.Headers.Remove("Content-Security-Policy");
            context.Response.Headers.Append("Content-Security-Policy", policyString);
        }

        await _next(context);
    }
}
