/*
 * Pairs a main-window capture service with an interface that returns an Avalonia visual.
 */
namespace GalteVex.V2.IssueTracking.Services;

public interface IScreenCaptureService
{
    Task<ScreenCaptureResult> CaptureMainWindowAsync();
}

public interface IScreenCaptureTarget
{
    Avalonia.Visual GetScreenCaptureTarget();
}
