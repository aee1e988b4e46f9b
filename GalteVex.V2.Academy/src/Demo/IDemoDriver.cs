using GalteVex.V2.Academy.Content;

namespace GalteVex.V2.Academy.Demo;

public enum DemoAvailability
{
    /// <summary>Demos can run.</summary>
    Ready,
    /// <summary>The target is not running.</summary>
    NotRunning,
    /// <summary>The target runs with its endpoint disabled.</summary>
    EndpointDisabled,
    /// <summary>Demos are not available.</summary>
    NotAvailable,
}

/// <summary>
/// Host-side driver behind Academy demos.
/// </summary>
public interface IDemoDriver
{
    /// <summary>Reachability probe.</summary>
    Task<DemoAvailability> CheckAsync(CancellationToken ct = default);

    /// <summary>
    /// Screen rectangle of a named demo target, or null when it cannot be located.
    /// </summary>
    Task<DemoTargetRect?> LocateAsync(string target, CancellationToken ct = default);

    /// <summary>
    /// Runs one demo step and reports its outcome as a result value.
    /// </summary>
    Task<DemoStepResult> ExecuteAsync(DemoStep step, CancellationToken ct = default);

    /// <summary>Clears demo highlights on the given targets.</summary>
    Task ClearAsync(IReadOnlyList<string>? targets, CancellationToken ct = default);
}

/// <summary>Creates the demo driver for an app.</summary>
public interface IDemoDriverFactory
{
    /// <summary>
    /// One driver per app id; callers check availability before running steps.
    /// </summary>
    Task<IDemoDriver> CreateAsync(string appId, CancellationToken ct = default);
}
