/*
 * Declares the contracts for the desktop app-use side: the current dialog id, named events with
 * payloads and snapshots taken from a sequence number, host startup, and navigation between known
 * screens.
 */
using CalriLio.Abstractions;
using CalriLio.Sdk;

namespace GalteVex.V2.AppUse.Desktop;

public interface IAppUseDialogTracker
{
    string? CurrentDialogId { get; }
}

public interface IAppUseEventChannel
{
    void Emit(string name, IReadOnlyDictionary<string, object?>? payload);
    IReadOnlyList<AppUseEvent> Snapshot(int sinceSequence);
}

public interface IAppUseHostRunner
{
    Task<AppUseHost> StartAsync(CancellationToken ct = default);
    AppUseHost? Current { get; }
}

public interface IAppUseNavigator
{
    string? ActiveId { get; }
    bool NavigateTo(string screenId);
    IReadOnlyList<string> KnownScreens();
}

/// <summary>
/// These are the verdicts LocalCallerIdentity returns for a local caller.
/// </summary>
public enum LocalCallerKind { Unknown, GalteVex, Other }
