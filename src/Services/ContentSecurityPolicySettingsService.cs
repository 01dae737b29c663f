/*
 * Binds the ContentSecurityPolicy configuration section onto the settings classes and keeps the
 * result for this instance's lifetime.
 */
using Microsoft.Extensions.Configuration;
using DormeTix.ContentSecurityPolicy.AppSettings;

namespace DormeTix.ContentSecurityPolicy.Services;

public class ContentSecurityPolicySettingsService : IContentSecurityPolicySettingsService
{
    private readonly IConfiguration _configuration;

    private AppSettings.ContentSecurityPolicy? _appSettings = null;

    public ContentSecurityPolicySettingsService(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public AppSettings.ContentSecurityPolicy? GetAppSettings()
    {
        // A missing section binds to null, so the lookup repeats on later calls; once bound,
        // configuration changes are not picked up.
        if (_appSettings == null)
        {
            _appSettings = _configuration.GetSection(AppSettings.ContentSecurityPolicy.SectionName).Get<AppSettings.ContentSecurityPolicy>();
        }

        return _appSettings;
    }
}
