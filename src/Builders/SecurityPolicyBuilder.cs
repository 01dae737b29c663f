/*
 * Assembles a Content-Security-Policy header value from per-directive policies. Policies enter
 * either whole through SetPolicy or piecewise through the chainable setters, which fetch or create
 * the directive's policy via GetPolicy. Both paths reject directives outside the allowed list.
 * Build concatenates one "directive sources;" segment per policy in list order and caches the
 * result until any change marks the builder dirty. A nonce supplied at construction is added to
 * directives that accept one, unless the policy allows unsafe inline.
 */
using DormeTix.ContentSecurityPolicy.Models;

namespace DormeTix.ContentSecurityPolicy.Builders;

public class SecurityPolicyBuilder
{
    private readonly bool _supportOlderBrowsers;
    private readonly string _nonce;

    private bool _dirty = true;
    private string _compiledPolicy = string.Empty;
    private List<SecurityPolicy> _policies = [];

    /// <summary>
    /// Directives accepted by SetPolicy and GetPolicy; any other name throws.
    /// </summary>
    private readonly List<string> _allowedDirectives =
    [
        "default-src",
        "child-src",
        "connect-src",
        "font-src",
        "form-action",
        "frame-src",
        "frame-ancestors",
        "img-src",
        "manifest-src",
        "media-src",
        "object-src",
        "script-src",
        "script-src-elem",
        "script-src-attr",
        "style-src",
        "worker-src",
        "base-uri"
    ];

    /// <summary>
    /// Directives that receive the nonce token when one is set; a directive absent here, such as
    /// frame-ancestors, never gets it.
    /// </summary>
    private readonly List<string> _directiveSupportsNonce =
    [
        "default-src",
        "connect-src",
        "child-src",
        "font-src",
        "frame-src",
        "img-src",
        "manifest-src",
        "media-src",
        "object-src",
        "script-src",
        "script-src-elem",
        "script-src-attr",
        "style-src",
        "style-src-elem",
        "style-src-attr",
        "worker-src"
    ];

    public SecurityPolicyBuilder(bool supportOlderBrowsers = true, string nonce = "")
    {
        _supportOlderBrowsers = supportOlderBrowsers;
        _nonce = nonce;
    }

    /// <summary>
    /// Keeps at most one policy per directive: an existing entry is removed and the new one
    /// appended, so replacing a directive moves it to the end of the header.
    /// </summary>
    public void SetPolicy(SecurityPolicy policy)
    {
        if (!_allowedDirectives.Contains(policy.Directive))
        {
            throw new Exception($"The directive {policy.Directive} is not currently supported.");
        }

        int index = _policies.FindIndex(x => x.Directive == policy.Directive);
        if (index >= 0)
        {
            _policies.RemoveAt(index);
            _policies.Add(policy);
        }
        else
        {
            _policies.Add(policy);
        }

        _dirty = true;
    }

    public string Build()
    {
        if (!_dirty)
        {
            return _compiledPolicy;
        }

        _compiledPolicy = string.Empty;

        foreach (var policy in _policies)
        {
            _compiledPolicy += BuildPolicy(policy);
        }

        _dirty = false;

        return _compiledPolicy;
    }

    private string BuildPolicy(SecurityPolicy policy)
    {
        List<string> policies = [];

        // A wildcard policy yields an empty string, so its directive is left out of the header
        // entirely.
        if (policy.AllowWildcard)
        {
            return string.Empty;
        }

        if (policy.AllowSelf)
        {
            policies.Add("'self'");
        }

        if (policy.AllowPaths.Any())
        {
            policies.Add(string.Join(" ", policy.AllowPaths) ?? string.Empty);
        }

        // CSP-aware browsers ignore 'unsafe-inline' when a nonce is present, so the nonce is
        // withheld for such policies to keep the inline allowance in effect; a blank nonce is
        // never emitted.
        if (_directiveSupportsNonce.Contains(policy.Directive) && !policy.AllowUnsafeInline && !string.IsNullOrWhiteSpace(_nonce))
        {
            policies.Add($"'nonce-{_nonce}'");
        }

        if (policy.AllowUnsafeEval)
        {
            policies.Add("'unsafe-eval'");
        }

        if (policy.AllowUnsafeInline)
        {
            policies.Add("'unsafe-inline'");
        }

        if (policy.AllowBlob)
        {
            policies.Add("blob:");
        }

        if (policy.AllowData)
        {
            policies.Add("data:");
        }

        if (policy.AllowMediaStream)
        {
            policies.Add("mediastream:");
        }

        if (policy.AllowFileSystem)
        {
            policies.Add("filesystem:");
        }

        if (policy.HttpsOnly)
        {
            policies.Add("https:");
        }

        if (policy.StrictDynamic)
        {
            policies.Add("'strict-dynamic'");
        }

        if (policy.AllowUnsafeHashedAttributes)
        {
            policies.Add("'unsafe-hashed-attributes'");
        }

        return $"{policy.Directive} {string.Join(" ", policies)};";
    }

    /// <summary>
    /// Returns the stored instance, so the setters below change it in place, including an object
    /// passed to SetPolicy. A missing directive gets a new policy, which starts with 'self'
    /// allowed.
    /// </summary>
    private SecurityPolicy GetPolicy(string directive)
    {
        if (!_allowedDirectives.Contains(directive))
        {
            throw new Exception($"The directive {directive} is not currently supported.");
        }

        var policy = _policies.FirstOrDefault(x => x.Directive == directive);
        if (policy == null)
        {
            policy = new SecurityPolicy { Directive = directive, AllowPaths = [] };
            _policies.Add(policy);
        }

        return policy;
    }

    /// <summary>
    /// Paths accumulate with no duplicate check; adding the same path twice emits it twice.
    /// </summary>
    public SecurityPolicyBuilder AddSource(string directive, string path)
    {
        _dirty = true;
        GetPolicy(directive).AllowPaths.Add(path);
        return this;
    }

    public SecurityPolicyBuilder SetUnsafeEval(string directive, bool allow)
    {
        _dirty = true;
        GetPolicy(directive).AllowUnsafeEval = allow;
        return this;
    }

    public SecurityPolicyBuilder SetUnsafeInline(string directive, bool allow)
    {
        _dirty = true;
        GetPolicy(directive).AllowUnsafeInline = allow;
        return this;
    }

    public SecurityPolicyBuilder SetUnsafeHashedAttributes(string directive, bool allow)
    {
        _dirty = true;
        GetPolicy(directive).AllowUnsafeHashedAttributes = allow;
        return this;
    }

    public SecurityPolicyBuilder SetBlob(string directive, bool allow)
    {
        _dirty = true;
        GetPolicy(directive).AllowBlob = allow;
        return this;
    }

    public SecurityPolicyBuilder SetFileSystem(string directive, bool allow)
    {
        _dirty = true;
        GetPolicy(directive).AllowFileSystem = allow;
        return this;
    }

    public SecurityPolicyBuilder SetData(string directive, bool allow)
    {
        _dirty = true;
        GetPolicy(directive).AllowData = allow;
        return this;
    }

    public SecurityPolicyBuilder SetMediaStream(string directive, bool allow)
    {
        _dirty = true;
        GetPolicy(directive).AllowMediaStream = allow;
        return this;
    }

    public SecurityPolicyBuilder SetSelf(string directive, bool allow)
    {
        _dirty = true;
        GetPolicy(directive).AllowSelf = allow;
        return this;
    }

    public SecurityPolicyBuilder SetWildcard(string directive, bool allow)
    {
        _dirty = true;
        GetPolicy(directive).AllowWildcard = allow;
        return this;
    }

    public SecurityPolicyBuilder SetHttpsOnly(string directive, bool allow)
    {
        _dirty = true;
        GetPolicy(directive).HttpsOnly = allow;
        return this;
    }

    public SecurityPolicyBuilder SetStrictDynamic(string directive, bool allow)
    {
        _dirty = true;
        GetPolicy(directive).StrictDynamic = allow;
        return this;
    }
}
