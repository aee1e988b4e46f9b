using System.Text.Json;

namespace CalriLio.Sdk;

/// <summary>
/// The shared App-Use root that apps and agents both read: <c>apps/</c> holds launch manifests,
/// <c>instances/</c> one live file per running instance.
/// </summary>
public sealed record AppUsePaths(string Root)
{
    /// <summary>The per-user root, under the local application-data folder.</summary>
    public static AppUsePaths FromEnvironment() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalriLio"));

    public string Apps => Path.Combine(Root, "apps");

    public string Instances => Path.Combine(Root, "instances");

    public string InstanceFile(string instanceId) => Path.Combine(Instances, instanceId + ".json");

    public string AppManifestFile(string appId) => Path.Combine(Apps, appId + ".json");

    /// <summary>The action audit of one app.</summary>
    public string AuditDir(string appId) => Path.Combine(Root, "audit", appId);

    /// <summary>The wire form of the files under the root.</summary>
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };
}
