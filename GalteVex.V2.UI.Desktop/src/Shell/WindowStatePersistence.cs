using Avalonia.Controls;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.UI.Controls;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.UI.Desktop.Shell;

/// <summary>
/// Window bounds/state persistence: position and size are
/// stored ONLY when the window is in the Normal state (never while
/// maximized/minimized), and the saved size is applied before the first
/// show (WindowStartupLocation=Manual + Position must be set on the
/// instance BEFORE Show; assigning them late is a no-op, so the desktop
/// startup path is responsible for the ordering).
/// </summary>
public static class WindowStatePersistence
{
    public static void Attach(Window window, IAppSettingsStore settings, string keyPrefix = "shell.window")
    {
        // Null arguments make this a silent no-op.
        if (window is null || settings is null)
        {
            return;
        }

        // May be null; every log call is guarded.
        var log = ResolveLogger();
        Restore(window, settings, keyPrefix, log);

        var saved = false;
        window.Closing += async (_, e) =>
        {
            // Async save BEFORE the window goes away, then complete the
            // close with the flag set so this handler passes through.
            if (saved)
            {
                return;
            }

            // Cancelling first keeps the window open while the async save runs; the close is
            // reissued once it finishes.
            e.Cancel = true;
            try
            {
                await SaveAsync(window, settings, keyPrefix, log).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                log?.LogWarning(ex, "WindowState: save on close failed");
            }

            // The flag is set even when the save threw, so the second Close always passes through
            // and the window is never stuck open.
            saved = true;
            window.Close();
        };
    }

    private static void Restore(Window w, IAppSettingsStore s, string p, ILogger? log)
    {
        try
        {
            var width = s.Get(p + ".width", 0d);
            var height = s.Get(p + ".height", 0d);
            var maximized = s.Get(p + ".maximized", false);
            var hasPos = s.Contains(p + ".x") && s.Contains(p + ".y");
            log?.LogInformation("WindowState restore: width={W} height={H} maximized={M} hasPos={P}", width, height, maximized, hasPos);

            // Sizes below 400x300, including the 0 default for missing keys, leave the window's
            // own size untouched.
            if (width >= 400 && height >= 300)
            {
                w.Width = width;
                w.Height = height;
            }

            if (hasPos)
            {
                var x = s.Get(p + ".x", 0);
                var y = s.Get(p + ".y", 0);
                if (IsOnAScreen(w, x, y))
                {
                    w.WindowStartupLocation = WindowStartupLocation.Manual;
                    w.Position = new Avalonia.PixelPoint(x, y);
                    log?.LogInformation("WindowState restore: position=({X},{Y})", x, y);
                }
                else
                {
                    log?.LogInformation("WindowState restore: saved position ({X},{Y}) is off-screen — ignored", x, y);
                }
            }

            if (maximized)
            {
                // Maximized is applied after size and position, so those stay as the bounds to
                // return to on un-maximize.
                w.WindowState = WindowState.Maximized;
            }
        }
        catch (Exception ex)
        {
            log?.LogWarning(ex, "WindowState: restore failed");
        }
    }

    private static async Task SaveAsync(Window w, IAppSettingsStore s, string p, ILogger? log)
    {
        // Relative keys — IAppSettingsStore namespaces + persists each set.
        var maximized = w.WindowState == WindowState.Maximized;
        // The maximized flag is written in every state, so closing while minimized records false.
        await s.SetAsync(p + ".maximized", maximized).ConfigureAwait(true);

        // Normal state only: a maximized/minimized window must not
        // overwrite the last normal bounds with screen-sized values.
        if (w.WindowState == WindowState.Normal)
        {
            var b = w.Bounds;
            if (b.Width >= 400 && b.Height >= 300)
            {
                await s.SetAsync(p + ".width", b.Width).ConfigureAwait(true);
                await s.SetAsync(p + ".height", b.Height).ConfigureAwait(true);
            }

            // Position is saved even when the size is below the minimum and was skipped.
            await s.SetAsync(p + ".x", w.Position.X).ConfigureAwait(true);
            await s.SetAsync(p + ".y", w.Position.Y).ConfigureAwait(true);
            log?.LogInformation("WindowState save: width={W} height={H} pos=({X},{Y}) maximized={M}", b.Width, b.Height, w.Position.X, w.Position.Y, maximized);
        }
        else
        {
            log?.LogInformation("WindowState save: maximized={M} (kept last normal bounds)", maximized);
        }
    }

    private static bool IsOnAScreen(Window w, int x, int y)
    {
        try
        {
            var screens = w.Screens;
            if (screens is null || screens.All.Count == 0)
            {
                return true;
            }

            foreach (var screen in screens.All)
            {
                var size = screen.Bounds;
                // The 64px slack keeps a window whose drag handle is on
                // the bezel from being flung to the primary monitor.
                if (x >= size.X - 64 && y >= size.Y - 16 && x < size.X + size.Width - 64 && y < size.Y + size.Height - 64)
                {
                    return true;
                }
            }

            return false;
        }
        catch
        {
            return true;
        }
    }

    private static ILogger? ResolveLogger()
    {
        try
        {
            return ServiceLocator.Resolve<ILoggerFactory>()?.CreateLogger("WindowState");
        }
        catch
        {
            return null;
        }
    }
}
