// Shared by the registration and issue stand-ins, which are one host with one install table: the issue
// routes accept the install secret the registration routes issued.
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;

namespace StandIn.Servers;

public sealed class InstallRegistry
{
    private static readonly ConditionalWeakTable<WebApplication, InstallRegistry> Registries = new();

    public static InstallRegistry For(WebApplication app) => Registries.GetOrCreateValue(app);

    /// <summary>The secret the install holds now, or null for an install the server does not know.</summary>
    public Func<string, byte[]?> SecretOf { get; set; } = _ => null;
}
