/*
 * Contract for fetching the bound CSP settings, which may be null.
 */
using DormeTix.ContentSecurityPolicy.AppSettings;

namespace DormeTix.ContentSecurityPolicy.Services;

public interface IContentSecurityPolicySettingsService
{
    AppSettings.ContentSecurityPolicy? GetAppSettings();
}
