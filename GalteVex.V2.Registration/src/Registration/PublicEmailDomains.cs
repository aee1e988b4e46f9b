namespace GalteVex.V2.Registration;

/// <summary>Webmail domains that never qualify for the institutional Free-Pro categories.</summary>
public static class PublicEmailDomains
{
    private static readonly HashSet<string> Domains = new(StringComparer.OrdinalIgnoreCase)
    {
        "gmail.com", "googlemail.com", "outlook.com", "hotmail.com", "live.com", "msn.com",
        "yahoo.com", "ymail.com", "icloud.com", "me.com", "mac.com", "aol.com", "proton.me",
        "protonmail.com", "gmx.com", "gmx.net", "web.de", "mail.com", "yandex.com", "zoho.com",
    };

    public static bool IsPublicDomain(string? domain)
        => !string.IsNullOrWhiteSpace(domain) && Domains.Contains(domain.Trim());

    /// <summary>True when the address's domain is a public webmail domain.</summary>
    public static bool IsPublic(string? email)
        => email is not null && email.LastIndexOf('@') is var at and >= 0 && IsPublicDomain(email[(at + 1)..]);
}
