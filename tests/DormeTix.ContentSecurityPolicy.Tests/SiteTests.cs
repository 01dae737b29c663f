/*
 * Runs the plug-in end to end, with WebApplicationFactory starting Program in memory the way the
 * site starts itself. Each test reads the nonce back from the page's script tag and rebuilds the
 * expected header around it. This keeps the comparison exact even though the nonce changes per
 * request. The last test skips the host and calls SecurityPolicyMiddleware directly with a
 * hand-built configuration.
 */
using System.Text.RegularExpressions;
using DormeTix.ContentSecurityPolicy.Middleware;
using DormeTix.ContentSecurityPolicy.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Umbraco.Cms.Core.Cache;

namespace DormeTix.ContentSecurityPolicy.Tests;

/// <summary>
/// The plug-in's jobs through the stand-in site, composed and started as the site does it.
/// </summary>
public class SiteTests : IClassFixture<WebApplicationFactory<Program>>
{
    /// <summary>
    /// xUnit shares one factory, and so one started site, across all tests in this class.
    /// </summary>
    private readonly WebApplicationFactory<Program> _factory;

    public SiteTests(WebApplicationFactory<Program> factory)
    {
        _factory = factory;
    }

    private static string PublicRules(string nonce) =>
        $"default-src 'self' 'nonce-{nonce}';"
        + $"script-src 'self' https://cdn.example.com/js/ 'nonce-{nonce}' 'strict-dynamic';"
        + $"img-src 'self' 'nonce-{nonce}' data:;"
        + "frame-ancestors 'self';";

    /// <summary>
    /// 'unsafe-inline' on script-src is why that directive has no nonce here.
    /// </summary>
    private static string BackofficeRules(string nonce) =>
        $"default-src 'self' 'nonce-{nonce}';"
        + "script-src 'self' 'unsafe-eval' 'unsafe-inline';"
        + $"img-src 'self' 'nonce-{nonce}' blob: data:;";

    /// <summary>
    /// Returns the page's Content-Security-Policy headers and the nonce its markup carries.
    /// </summary>
    private static async Task<(string[] Headers, string Nonce)> Get(HttpClient client, string path)
    {
        var response = await client.GetAsync(path);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync();
        // A response without the header gives an empty array instead of an error, which the
        // disabled-settings test relies on.
        var headers = response.Headers.TryGetValues("Content-Security-Policy", out var values) ? values.ToArray() : [];
        // If the body has no script tag, the group value is empty, which the Assert.NotEmpty
        // checks catch.
        return (headers, Regex.Match(body, "<script nonce=\"([^\"]+)\"").Groups[1].Value);
    }

    [Fact]
    public async Task PublicPageGetsOneHeaderWithThePublicRulesAndTheNonceOfItsMarkup()
    {
        var client = _factory.CreateClient();

        var (headers, nonce) = await Get(client, "/about");
        // Two requests on the same client must get different nonces, so the nonce is made per
        // request, not per client.
        var (_, nextNonce) = await Get(client, "/about");

        Assert.NotEmpty(nonce);
        // Comparing with a one-element array also proves that exactly one header was sent.
        Assert.Equal([PublicRules(nonce)], headers);
        Assert.NotEqual(nonce, nextNonce);
    }

    /// <summary>
    /// The /umbracofoo case shows that the backoffice match is not a bare prefix test on /umbraco.
    /// </summary>
    [Theory]
    [InlineData("/umbraco/backoffice", true)]
    [InlineData("/install", true)]
    [InlineData("/umbracofoo", false)]
    public async Task BackofficePathsGetTheBackofficeRules(string path, bool backoffice)
    {
        var (headers, nonce) = await Get(_factory.CreateClient(), path);

        Assert.Equal([backoffice ? BackofficeRules(nonce) : PublicRules(nonce)], headers);
    }

    [Fact]
    public async Task DisabledSettingsGiveThePageWithNoHeader()
    {
        var client = _factory
            .WithWebHostBuilder(builder => builder.UseSetting("ContentSecurityPolicy:Enabled", "false"))
            .CreateClient();

        var (headers, nonce) = await Get(client, "/");

        // With the policy off, the page still gets a nonce; only the header is dropped.
        Assert.NotEmpty(nonce);
        Assert.Empty(headers);
    }

    [Fact]
    public async Task MissingRuleSetGivesNoHeaderAndStillCallsTheNextStep()
    {
        // Only a backoffice rule set is configured, so the public path / finds no rules.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ContentSecurityPolicy:Enabled"] = "true",
                ["ContentSecurityPolicy:Backoffice:Restrict:Policies:0:Directive"] = "default-src"
            })
            .Build();
        var nextCalled = false;
        // The next delegate only records that it ran.
        var middleware = new SecurityPolicyMiddleware(
            _ => { nextCalled = true; return Task.CompletedTask; },
            new ContentSecurityPolicySettingsService(configuration),
            new NonceService(AppCaches.NoCache));
        var context = new DefaultHttpContext();
        context.Request.Path = "/";

        await middleware.Invoke(context);

        Assert.True(nextCalled);
        Assert.False(context.Response.Headers.ContainsKey("Content-Security-Policy"));
    }
}
