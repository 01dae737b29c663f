/*
 * Describes one CSP directive and the source expressions it permits; the builder turns each flag
 * into a token. New instances allow 'self' by default, while every other flag starts false.
 */
namespace DormeTix.ContentSecurityPolicy.Models;

public class SecurityPolicy
{
    public string Directive { get; set; } = null!;
    public bool AllowSelf { get; set; } = true;
    public List<string> AllowPaths { get; set; } = [];

    public bool AllowWildcard { get; set; }
    public bool HttpsOnly { get; set; }
    public bool StrictDynamic { get; set; }
    public bool AllowUnsafeEval { get; set; }
    public bool AllowUnsafeInline { get; set; }
    public bool AllowBlob { get; set; }
    public bool AllowData { get; set; }
    public bool AllowFileSystem { get; set; }
    public bool AllowMediaStream { get; set; }
    public bool AllowUnsafeHashedAttributes { get; set; }
}
