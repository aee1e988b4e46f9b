using Avalonia.Threading;
using GalteVex.V2.UI.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GalteVex.V2.UI.Desktop.FileAssociation;

/// <summary>
/// Captures an associated-file path passed to the program at launch (a double-click on an
/// associated file, or an Open With pick) and opens it through the matching ILaunchFileOpener.
///
/// Only the path string is captured early; activation is deferred until the services are ready,
/// and then posted to the UI thread at background priority.
/// </summary>
public static class LaunchFileActivation
{
    /// <summary>Captured path pending activation; null once consumed or if no file was passed.</summary>
    public static string? PendingPath { get; set; }

    /// <summary>
    /// Finds the first argv entry that looks like a path (not a switch, not a URL) and — when a
    /// list of allowed extensions is given — whose extension matches one of them, case-insensitively,
    /// regardless of leading dot.
    /// </summary>
    public static string? TryExtractOpenPath(string[] args, params string[] allowedExtensions)
    {
        if (args is null)
        {
            return null;
        }

        foreach (var arg in args)
        {
            if (string.IsNullOrWhiteSpace(arg))
            {
                continue;
            }

            // Switches and explicit URIs are never a file-open request.
            if (arg.StartsWith('-') || arg.Contains("://"))
            {
                continue;
            }

            // An empty or null extension list means any existing file is accepted.
            if (allowedExtensions is { Length: > 0 } && !HasAllowedExtension(arg, allowedExtensions))
            {
                continue;
            }

            try
            {
                // Relative arguments resolve against the current working directory, so the same
                // path can pass or fail depending on where the program was started.
                if (File.Exists(arg))
                {
                    return arg;
                }
            }
            catch
            {
                // Probing the path failed (long path, odd characters) — not a usable file-open
                // request.
            }
        }

        return null;
    }

    private static bool HasAllowedExtension(string path, IReadOnlyList<string> allowedExtensions)
    {
        var extension = Path.GetExtension(path);
        if (string.IsNullOrEmpty(extension))
        {
            return false;
        }

        foreach (var allowed in allowedExtensions)
        {
            if (string.IsNullOrEmpty(allowed))
            {
                continue;
            }

            // For example, "PDF" and ".pdf" both match "report.Pdf"; a path with no extension
            // never matches.
            var normalized = allowed.StartsWith('.') ? allowed : "." + allowed;
            if (string.Equals(extension, normalized, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The opener whose Extensions cover <paramref name="path"/>'s extension, or null if no
    /// registered opener handles it. First match wins, in registration order.
    /// </summary>
    internal static ILaunchFileOpener? SelectOpener(IEnumerable<ILaunchFileOpener> openers, string path)
    {
        foreach (var opener in openers)
        {
            // Null openers and openers with no extensions are skipped rather than treated as
            // handling every file.
            var extensions = opener?.Extensions;
            if (extensions is { Count: > 0 } && HasAllowedExtension(path, extensions))
            {
                return opener;
            }
        }

        return null;
    }

    /// <summary>
    /// Consumes PendingPath (if any), routes it through the ILaunchFileOpener whose Extensions
    /// match its extension, navigating to the opener's page and then opening the file —
    /// deferred to a background-priority UI-thread post so the window is already up.
    /// </summary>
    public static void OpenPendingLaunchFile(this IServiceProvider services)
    {
        var path = PendingPath;
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Consumed exactly once.
        PendingPath = null;

        var shell = services.GetService<ShellViewModel>();
        if (shell is null)
        {
            return;
        }

        var openers = services.GetServices<ILaunchFileOpener>();
        var opener = SelectOpener(openers, path);
        if (opener is null)
        {
            // No opener registered for this extension — nothing to route to.
            return;
        }

        // The opener choice is made now, but the file is checked again inside the post, because it
        // can be removed before the post runs.
        var capturedPath = path;
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                if (!File.Exists(capturedPath))
                {
                    // Gone by the time the post ran — nothing to open.
                    return;
                }

                // When the opener names no page, the shell's default page is used; if that is
                // empty as well, no navigation happens and the file is still opened.
                var pageKey = string.IsNullOrEmpty(opener.PageKey)
                    ? shell.DefaultFunctionPageKey
                    : opener.PageKey;

                if (!string.IsNullOrEmpty(pageKey))
                {
                    shell.NavigateTo(pageKey);
                }

                // Fire-and-forget — never blocks startup on a slow open.
                _ = opener.OpenAsync(capturedPath, default);
            }
            catch
            {
                // Launch-file open failed — the program is already up; don't crash over it.
            }
        }, DispatcherPriority.Background);
    }
}
