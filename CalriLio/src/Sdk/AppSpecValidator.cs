using CalriLio.Abstractions;

namespace CalriLio.Sdk;

/// <summary>
/// Checks an <see cref="AppSpec"/> before the host goes live. Each finding is one line starting
/// with "error:" (the spec is broken for every agent) or "warning:" (worth a look).
/// </summary>
public static class AppSpecValidator
{
    private const string ErrorPrefix = "error: ";
    private const string WarningPrefix = "warning: ";

    /// <summary>
    /// Validates screens, elements, events and flows; with <paramref name="registeredKeys"/> it also
    /// reports live controls the spec leaves out (agents cannot discover them).
    /// </summary>
    public static IReadOnlyList<string> Validate(AppSpec spec, IReadOnlyCollection<string>? registeredKeys)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var issues = new List<string>();
        if (string.IsNullOrWhiteSpace(spec.AppName)) issues.Add(ErrorPrefix + "appName is empty");

        var screens = new HashSet<string>(StringComparer.Ordinal);
        foreach (var s in spec.Screens)
            if (!screens.Add(s.Id)) issues.Add($"{ErrorPrefix}screen '{s.Id}' is declared twice");

        var events = new HashSet<string>(spec.Events.Select(e => e.Name), StringComparer.Ordinal);
        var ops = new HashSet<string>(spec.Actions.Select(a => a.Name), StringComparer.Ordinal);
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var e in spec.Elements)
        {
            if (!keys.Add(e.Key)) issues.Add($"{ErrorPrefix}element '{e.Key}' is declared twice");
            // "app" is the pseudo-screen of global elements.
            if (e.Screen != "app" && !screens.Contains(e.Screen))
                issues.Add($"{ErrorPrefix}element '{e.Key}' names unknown screen '{e.Screen}'");
            foreach (var op in e.Ops)
                if (!ops.Contains("app." + op)) issues.Add($"{ErrorPrefix}element '{e.Key}' names unknown op '{op}'");
            foreach (var ev in e.Allowed)
                if (!events.Contains(ev)) issues.Add($"{WarningPrefix}element '{e.Key}' raises undeclared event '{ev}'");
        }

        foreach (var k in registeredKeys ?? Array.Empty<string>())
            if (!keys.Contains(k)) issues.Add($"{WarningPrefix}registered control '{k}' is not in the spec");
        foreach (var f in spec.Flows)
            foreach (var step in f.Steps)
                if (!keys.Contains(step)) issues.Add($"{ErrorPrefix}flow '{f.Id}' names unknown element '{step}'");
        return issues;
    }

    public static bool IsError(string issue) => issue.StartsWith(ErrorPrefix, StringComparison.Ordinal);

    public static int CountErrors(IReadOnlyList<string> issues) => issues.Count(IsError);
}
