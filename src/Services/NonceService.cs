/*
 * Produces one random nonce per request and caches it in Umbraco's request cache under a fixed
 * key, so every caller during that request gets the same value. The value is 32 cryptographically
 * random bytes, Base64-encoded, with each UTF-8 byte of that text then written as two lowercase
 * hex digits.
 */
using System.Security.Cryptography;
using System.Text;

using Umbraco.Cms.Core.Cache;

namespace DormeTix.ContentSecurityPolicy.Services;

public class NonceService : INonceService
{
    private readonly AppCaches _appCaches;

    public NonceService(AppCaches appCaches)
    {
        _appCaches = appCaches;
    }

    public string CspNonce()
    {
        return _appCaches.RequestCache.Get("cspNonce", () =>
        {
             return ToHex(GetRandomSalt(32));
        }) as string ?? string.Empty;
    }

    private string GetRandomSalt(int size)
    {
        var rng = RandomNumberGenerator.Create();
        var buff = new byte[size];
        rng.GetBytes(buff);
        return Convert.ToBase64String(buff);
    }

    private string ToHex(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        var stringBuilder = new StringBuilder();

        for (var i = 0; i < bytes.Length; i++)
        {
            // 32 bytes give 44 Base64 characters, all single-byte in UTF-8, so the nonce is 88 hex
            // characters long.
            stringBuilder.Append(bytes[i].ToString("x2"));
        }

        return stringBuilder.ToString();
    }
}
