/*
 * Copies an identifier to the clipboard of the window hosting a control, then shows a localized
 * toast and records a telemetry event. Both public methods share one core and differ only in the
 * toast key and event name. Each step has its own try block, so one failing step does not stop the
 * others.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using GalteVex.V2.Core.Notifications;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.Localization;
using GalteVex.V2.UI.Controls;

namespace GalteVex.V2.UI.Desktop.Helpers;

/// <summary>
/// Copies the common and device-specific install identifiers to the system clipboard, and confirms the
/// copy with a localized toast plus an observable telemetry event.
/// </summary>
public static class InstallIdClipboard
{
    public static Task CopyAsync(Control anchor, string? installId)
    {
        return CopyCoreAsync(anchor, installId, "Settings.Registration.InstallIdCopied", "install_id.copied");
    }

    public static Task CopyMachineIdAsync(Control anchor, string? machineId)
    {
        return CopyCoreAsync(anchor, machineId, "Settings.Registration.MachineIdCopied", "machine_id.copied");
    }

    private static async Task CopyCoreAsync(Control anchor, string? value, string toastKey, string eventName)
    {
        // A null or empty value returns before any step, so no toast or telemetry event is sent.
        if (string.IsNullOrEmpty(value))
        {
            return;
        }
        try
        {
            var clipboard = TopLevel.GetTopLevel(anchor)?.Clipboard;
            // With no top level or clipboard the copy is skipped, yet the toast and event below
            // still fire.
            if (clipboard is not null)
            {
                await clipboard.SetTextAsync(value);
            }
        }
        catch
        {
        }
        try
        {
            var notifications = ServiceLocator.Resolve<INotificationService>();
            notifications?.Notify("Copied", Tr.Get(toastKey));
        }
        catch
        {
        }
        try
        {
            var telemetry = ServiceLocator.Resolve<ITelemetryClient>();
            if (telemetry is not null)
            {
                await telemetry.TrackAsync(eventName);
            }
        }
        catch
        {
        }
    }
}
