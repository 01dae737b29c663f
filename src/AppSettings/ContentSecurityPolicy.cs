/*
 * Binds the ContentSecurityPolicy configuration section: a global on/off switch plus separate
 * optional policy lists for back-office and public requests.
 */
namespace DormeTix.ContentSecurityPolicy.AppSettings;

public class ContentSecurityPolicy
{
    public const string SectionName = "ContentSecurityPolicy";

    public bool Enabled { get; set; }
    public Section? Backoffice { get; set; }
    public Section? Public { get; set; }
}

public class Section
{
    public Restrict? Restrict { get; set; }
}

public class Restrict
{
    public IEnumerable<Models.SecurityPolicy>? Policies { get; set; }
}
