/*
 * Checks the exact header text that SecurityPolicyBuilder builds. Each directive is written as its
 * name and its space-separated tokens, ending in a semicolon with no space after it, in the order
 * the directives were first set. A directive first touched by a setter starts with 'self' on. The
 * constructor's nonce is added to directives that take one, and Build recomputes the text on every
 * call.
 */
using DormeTix.ContentSecurityPolicy.Builders;
using DormeTix.ContentSecurityPolicy.Models;

namespace DormeTix.ContentSecurityPolicy.Tests;

public class SecurityPolicyBuilderTests
{
    [Fact]
    public void ChainedSettersBuildTheHeaderWithTheNonce()
    {
        // Token order within a directive is fixed: 'self', added sources, the nonce, then
        // 'unsafe-eval' and 'strict-dynamic'. Here img-src keeps its nonce with 'self' turned off,
        // and frame-ancestors gets none.
        var builder = new SecurityPolicyBuilder(nonce: "abc123")
            .AddSource("script-src", "https://cdn.example.com")
            .SetUnsafeEval("script-src", true)
            .SetStrictDynamic("script-src", true)
            .SetSelf("img-src", false)
            .SetData("img-src", true)
            .SetSelf("frame-ancestors", true);

        Assert.Equal(
            "script-src 'self' https://cdn.example.com 'nonce-abc123' 'unsafe-eval' 'strict-dynamic';"
            + "img-src 'nonce-abc123' data:;"
            + "frame-ancestors 'self';",
            builder.Build());
    }

    [Fact]
    public void SetPolicyForADirectiveAlreadySetReplacesItAndMovesItToTheEnd()
    {
        var builder = new SecurityPolicyBuilder(nonce: "n");
        builder.SetPolicy(new SecurityPolicy { Directive = "script-src", AllowPaths = ["https://old.example.com"] });
        builder.SetPolicy(new SecurityPolicy { Directive = "base-uri" });
        builder.SetPolicy(new SecurityPolicy { Directive = "script-src", AllowPaths = ["https://new.example.com"] });

        // base-uri, like frame-ancestors, gets 'self' but no nonce.
        Assert.Equal("base-uri 'self';script-src 'self' https://new.example.com 'nonce-n';", builder.Build());
    }

    [Fact]
    public void WildcardLeavesTheDirectiveOutAndUnsafeInlineLeavesTheNonceOut()
    {
        var builder = new SecurityPolicyBuilder(nonce: "n")
            .SetWildcard("img-src", true)
            .SetUnsafeInline("style-src", true);

        // The wildcard drops img-src from the header entirely, while 'unsafe-inline' removes the
        // nonce from style-src.
        Assert.Equal("style-src 'self' 'unsafe-inline';", builder.Build());
    }

    [Fact]
    public void UnsupportedDirectiveThrows()
    {
        var builder = new SecurityPolicyBuilder();

        // SetPolicy and the per-flag setters both reject an unsupported directive with a plain
        // Exception carrying the same message.
        var fromSetPolicy = Assert.Throws<Exception>(() => builder.SetPolicy(new SecurityPolicy { Directive = "sandbox" }));
        var fromSetter = Assert.Throws<Exception>(() => builder.SetSelf("sandbox", true));

        Assert.Equal("The directive sandbox is not currently supported.", fromSetPolicy.Message);
        Assert.Equal(fromSetPolicy.Message, fromSetter.Message);
    }

    [Fact]
    public void BuildAfterAChangeGivesTheNewString()
    {
        var builder = new SecurityPolicyBuilder().SetSelf("default-src", true);
        Assert.Equal("default-src 'self';", builder.Build());

        builder.SetHttpsOnly("default-src", true);

        Assert.Equal("default-src 'self' https:;", builder.Build());
    }
}
