/*
 * Carries out a lesson's interactive examples against the running shell: switching pages, pulsing
 * a named control on the active page, writing an example value into a registered view model,
 * reverting those writes, and opening a document. ExecuteAsync dispatches on the interaction kind.
 * Autofill first takes one settings snapshot per session through the undo provider, and UndoAsync
 * restores and clears that snapshot. UI work is marshalled onto the Avalonia UI thread, and most
 * failures are swallowed so an example does not break the caller.
 */
using System.Globalization;
using System.Reflection;
using GalteVex.V2.Core.Notifications;
using GalteVex.V2.UI.Desktop.ViewModels;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;

namespace GalteVex.V2.Training;

public sealed class TrainingInteractionService
{
    private readonly ShellViewModel _shell;
    private readonly IServiceProvider _sp;
    private readonly TrainingOptions _options;
    private readonly ITrainingUndoProvider _undo;
    private readonly Core.Notifications.INotificationService? _notify;
    private string? _snapshotId; // taken before the first autofill in this help session
    /// <summary>
    /// True only after a snapshot succeeded and before UndoAsync or ResetSnapshot clears it.
    /// </summary>
    public bool CanUndo => _snapshotId is not null;

    public TrainingInteractionService(ShellViewModel shell, IServiceProvider sp, TrainingOptions options,
        ITrainingUndoProvider undo, Core.Notifications.INotificationService? notify = null)
    { _shell = shell; _sp = sp; _options = options; _undo = undo; _notify = notify; }

    /// <summary>
    /// Forgets the snapshot without restoring it, so the next autofill takes a fresh one.
    /// </summary>
    public void ResetSnapshot() => _snapshotId = null;

    public async Task ExecuteAsync(LessonInteraction it)
    {
        // Kinds are lowercased before matching the constants, so "AutoFill" matches too. A null or
        // unknown kind does nothing.
        switch (it.Kind?.ToLowerInvariant())
        {
            case LessonInteractionKinds.Navigate:
                await NavigateAsync(it.Page);
                break;
            case LessonInteractionKinds.Highlight:
                await NavigateAsync(it.Page);
                await HighlightAsync(it.Control);
                break;
            case LessonInteractionKinds.Autofill:
                // The snapshot is taken before any change, so undo returns to the state before the
                // first autofill. Later autofills reuse that same snapshot.
                await EnsureSnapshotAsync();
                // Unlike highlight, both page and control are optional here.
                if (it.Page is not null) await NavigateAsync(it.Page);
                if (it.Control is not null) await HighlightAsync(it.Control);
                Autofill(it.VmKey, it.Property, it.Value);
                _notify?.Notify("Example filled", "Review the highlighted field, then Save. Use “Undo changes” to revert.", NotificationSeverity.Info);
                break;
            case LessonInteractionKinds.Undo:
                await UndoAsync();
                break;
            case LessonInteractionKinds.OpenDoc:
                OpenDoc(it.Doc);
                break;
        }
    }

    public async Task UndoAsync()
    {
        if (_snapshotId is null) return;
        var ok = await _undo.RestoreSnapshotAsync(_snapshotId);
        // Cleared even when the restore reports failure, so a second undo is a no-op.
        _snapshotId = null;
        _notify?.Notify(ok ? "Changes reverted" : "Nothing to revert", ok ? "Settings were restored to before this lesson." : null,
            ok ? NotificationSeverity.Success : NotificationSeverity.Info);
    }

    private async Task EnsureSnapshotAsync()
    {
        if (_snapshotId is not null) return;
        // A failing snapshot leaves _snapshotId null, so the next autofill retries and undo stays
        // unavailable meanwhile.
        try { _snapshotId = await _undo.SnapshotAsync(); } catch { /* undo is best effort */ }
    }

    private async Task NavigateAsync(string? page)
    {
        if (string.IsNullOrWhiteSpace(page)) return;
        await Dispatcher.UIThread.InvokeAsync(() => _shell.NavigateTo(page));
        await Task.Delay(120); // let Active Page swap in
    }

    private async Task HighlightAsync(string? control)
    {
        if (string.IsNullOrWhiteSpace(control)) return;
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var root = _shell.ActivePage?.Content;
            if (root is null) return;
            // Only the active page's content is searched. A name that is not found leaves nothing
            // highlighted.
            var target = FindByNameDeep(root, control);
            if (target is null) return;
            target.BringIntoView();
            await PulseAsync(target);
        });
    }

    private static Control? FindByNameDeep(Control root, string name)
    {
        // The root itself counts first, then the first descendant in visual-tree order whose Name
        // matches exactly and case-sensitively.
        if (string.Equals(root.Name, name, StringComparison.Ordinal)) return root;
        return root.GetVisualDescendants().OfType<Control>()
            .FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.Ordinal));
    }

    private static async Task PulseAsync(Control target)
    {
        var layer = AdornerLayer.GetAdornerLayer(target);
        // Without an adorner layer the control itself blinks: three cycles of 30% opacity for 170
        // ms, then full opacity for 170 ms, about 1 s in all.
        if (layer is null)
        {
            for (int i = 0; i < 3; i++) { target.Opacity = 0.3; await Task.Delay(170); target.Opacity = 1; await Task.Delay(170); }
            return;
        }
        var accent = Color.FromRgb(33, 150, 243);
        // The overlay extends 3 px outside the target, a negative margin matching its 3 px border,
        // and ignores hit tests so clicks pass through to the control.
        var glow = new Border
        {
            BorderBrush = new SolidColorBrush(accent), BorderThickness = new Avalonia.Thickness(3),
            CornerRadius = new Avalonia.CornerRadius(6), Background = new SolidColorBrush(Color.FromArgb(0x33, accent.R, accent.G, accent.B)),
            BoxShadow = new BoxShadows(new BoxShadow { Blur = 12, Spread = 2, Color = Color.FromArgb(0xAA, accent.R, accent.G, accent.B) }),
            IsHitTestVisible = false, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
            Margin = new Avalonia.Thickness(-3),
        };
        AdornerLayer.SetAdornedElement(glow, target);
        layer.Children.Add(glow);
        // Three flashes of 260 ms on and 160 ms off, about 1.26 s. The finally removes the overlay
        // even if the loop is interrupted.
        try { for (int i = 0; i < 3; i++) { glow.Opacity = 1; await Task.Delay(260); glow.Opacity = 0; await Task.Delay(160); } }
        finally { layer.Children.Remove(glow); }
    }

    private void Autofill(string? vmKey, string? property, string? value)
    {
        if (string.IsNullOrWhiteSpace(vmKey) || string.IsNullOrWhiteSpace(property)) return;
        // Only view-model keys registered in the options can be written; any other key skips the
        // example.
        if (!_options.AutofillTargets.TryGetValue(vmKey, out var vmType)) return;
        // If the type is not registered, GetService returns null and nothing is written.
        var vm = _sp.GetService(vmType);
        if (vm is null) return;
        // Looks up a public property by its exact, case-sensitive name.
        var pi = vm.GetType().GetProperty(property);
        if (pi is null || !pi.CanWrite) return;
        try
        {
            // Nullable types are unwrapped, so an int? property uses the int parser.
            var t = Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType;
            // Only bool, int, double and decimal values are parsed, with the invariant culture so
            // "2.5" means 2.5 everywhere. A null value becomes false or 0, and any other property
            // type receives the raw string.
            object? converted = t == typeof(bool) ? bool.Parse(value ?? "false")
                : t == typeof(int) ? int.Parse(value ?? "0", CultureInfo.InvariantCulture)
                : t == typeof(double) ? double.Parse(value ?? "0", CultureInfo.InvariantCulture)
                : t == typeof(decimal) ? decimal.Parse(value ?? "0", CultureInfo.InvariantCulture)
                : value;
            // The write is posted to the UI thread rather than awaited, so the "Example filled"
            // notification may appear before the field changes. Setter exceptions are swallowed.
            Dispatcher.UIThread.Post(() => { try { pi.SetValue(vm, converted); } catch { /* best effort */ } });
        }
        catch { /* best effort */ }
    }

    private static void OpenDoc(string? doc)
    {
        if (string.IsNullOrWhiteSpace(doc)) return;
        // UseShellExecute lets the operating system open the path or URL with its default handler.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(doc) { UseShellExecute = true }); }
        catch { /* ignore */ }
    }
}
