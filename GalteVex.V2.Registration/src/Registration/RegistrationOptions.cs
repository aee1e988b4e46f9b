namespace GalteVex.V2.Registration;

/// <summary>Bound from the "Registration" configuration section.</summary>
public sealed class RegistrationOptions
{
    /// <summary>Registration worker origin, without a trailing slash.</summary>
    public string BaseUrl { get; set; } = "https://registration.vendor.example";
    public string AppId { get; set; } = string.Empty;
    public int BootstrapTimeoutSeconds { get; set; } = 15;
    /// <summary>How long a register / manage link stays valid (the server primes its cache for 120 s).</summary>
    public int UrlValiditySeconds { get; set; } = 120;
}
