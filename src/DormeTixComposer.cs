/*
 * Registers the settings service and the nonce service as singletons when Umbraco composes the
 * application, so the middleware can receive them through its constructor.
 */
using Microsoft.Extensions.DependencyInjection;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.DependencyInjection;
using DormeTix.ContentSecurityPolicy.Services;

namespace DormeTix.ContentSecurityPolicy;

public class DormeTixComposer : IComposer
{
    public void Compose(IUmbracoBuilder builder)
    {
        builder.Services.AddSingleton<IContentSecurityPolicySettingsService, ContentSecurityPolicySettingsService>();
        builder.Services.AddSingleton<INonceService, NonceService>();
    }
}
