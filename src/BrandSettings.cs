namespace FreeExeLock;

public sealed class BrandSettings
{
    public string Name { get; set; } = "Free EXE Lock";
    public string Tagline { get; set; } = "Lock the apps you choose.";
    // A placeholder for the owner to replace; the Website button opens only http(s) URLs.
    public string WebsiteUrl { get; set; } = "https://example.com/";
    public string DefaultTheme { get; set; } = "light";
}
