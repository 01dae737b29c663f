// Stands in for an Umbraco site, because the full Umbraco.Cms package cannot be restored here.
// It does the host's part for the plug-in with Umbraco.Cms.Core's own classes, and no more.
using DormeTix.ContentSecurityPolicy.Middleware;
using DormeTix.ContentSecurityPolicy.Services;
using Umbraco.Cms.Core.Cache;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.DependencyInjection;
using Umbraco.Cms.Core.Logging;
using UmbracoSite;

var builder = WebApplication.CreateBuilder(args);

// Umbraco's core services need packages this stand-in lacks, so the container cannot validate them.
builder.Host.UseDefaultServiceProvider(options => options.ValidateOnBuild = false);

var httpContextAccessor = new HttpContextAccessor();
builder.Services.AddSingleton<IHttpContextAccessor>(httpContextAccessor);

using var loggerFactory = LoggerFactory.Create(logging => logging.AddConsole());
var typeFinder = new TypeFinder(
    loggerFactory.CreateLogger<TypeFinder>(),
    new DefaultUmbracoAssemblyProvider(typeof(Program).Assembly, loggerFactory),
    null);
var typeLoader = new TypeLoader(typeFinder, loggerFactory.CreateLogger<TypeLoader>());

new UmbracoBuilder(
        builder.Services,
        builder.Configuration,
        typeLoader,
        loggerFactory,
        new NoopProfiler(),
        AppCaches.Create(new HttpContextRequestCache(httpContextAccessor)))
    .AddComposers()
    .Build();

var app = builder.Build();

app.UseDormeTixSecurityPolicy();

app.Run(async context =>
{
    var nonce = context.RequestServices.GetRequiredService<INonceService>().CspNonce();
    context.Response.ContentType = "text/html";
    await context.Response.WriteAsync(
        $"<!DOCTYPE html><html><body><h1>{context.Request.Path}</h1>"
        + $"<script nonce=\"{nonce}\">document.title = 'UmbracoSite';</script></body></html>");
});

app.Run();
