/*
 * Renders the active desktop window, or in single-view apps a view marked as a capture target,
 * into PNG bytes on the UI thread. Every failure path, including no target, zero size or a render
 * error, yields null instead of throwing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace GalteVex.V2.IssueTracking.Services;

public sealed class AvaloniaScreenCaptureService : IScreenCaptureService
{
    public Task<ScreenCaptureResult?> CaptureMainWindowAsync()
    {
        // Work is marshalled to the UI thread because visuals are read and rendered there.
        return Dispatcher.UIThread.InvokeAsync<ScreenCaptureResult?>(() =>
        {
            var visual = ResolveCaptureTarget();
            if (visual is null)
            {
                return null;
            }

            // Bounds are rounded, so a width of 799.6 becomes 800. A collapsed or unmeasured
            // target gives 0 and returns null.
            var width = (int)Math.Round(visual.Bounds.Width);
            var height = (int)Math.Round(visual.Bounds.Height);
            if (width <= 0 || height <= 0)
            {
                return null;
            }

            try
            {
                // At 96 DPI the pixel size matches the rounded bounds one to one.
                using var bitmap = new RenderTargetBitmap(new PixelSize(width, height), new Vector(96, 96));
                bitmap.Render(visual);

                using var stream = new MemoryStream(256 * 1024);
                bitmap.Save(stream);
                var bytes = stream.ToArray();
                // The name has one-second resolution, so two captures within the same second get
                // the same filename.
                var filename = $"screenshot-{DateTime.UtcNow:yyyyMMdd-HHmmss}.png";
                return new ScreenCaptureResult(bytes, filename, width, height);
            }
            catch
            {
                return null;
            }
        }).GetTask();
    }

    private static Visual? ResolveCaptureTarget()
    {
        var lifetime = Application.Current?.ApplicationLifetime;

        // The first active window wins. Otherwise MainWindow is used, which may be null.
        if (lifetime is IClassicDesktopStyleApplicationLifetime desktopLifetime)
        {
            foreach (var window in desktopLifetime.Windows)
            {
                if (window.IsActive)
                {
                    return window;
                }
            }

            return desktopLifetime.MainWindow;
        }

        if (lifetime is ISingleViewApplicationLifetime singleViewLifetime)
        {
            // If no marked target is found, or the one found returns null, the whole MainView is
            // captured.
            return FindCaptureTarget(singleViewLifetime.MainView) ?? singleViewLifetime.MainView;
        }

        return null;
    }

    private static Visual? FindCaptureTarget(Visual? root)
    {
        if (root is null)
        {
            return null;
        }

        // The root is checked before its descendants, and the first match in traversal order is
        // used.
        if (root is IScreenCaptureTarget exactTarget)
        {
            return exactTarget.GetScreenCaptureTarget();
        }

        foreach (var visual in root.GetVisualDescendants())
        {
            if (visual is IScreenCaptureTarget target)
            {
                return target.GetScreenCaptureTarget();
            }
        }

        return null;
    }
}
