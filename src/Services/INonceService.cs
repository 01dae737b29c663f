/*
 * Contract for obtaining the nonce string placed into built CSP headers.
 */
namespace DormeTix.ContentSecurityPolicy.Services;

public interface INonceService
{
    string CspNonce();
}
