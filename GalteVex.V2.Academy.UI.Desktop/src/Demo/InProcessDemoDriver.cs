/*
 * Runs lesson steps directly against the host's own Avalonia controls. Each public entry point
 * except the wait action moves onto the UI thread and resolves the target name to a live control
 * through Find: the App-Use element registry first, then a name search of the active window. It
 * then either measures that control in screen coordinates or passes it to one action helper that
 * reports a DemoStepResult. The class holds no fields, so every call resolves its control afresh
 * and no order of calls is required.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalteVex.V2.Academy.Content;
using GalteVex.V2.Academy.Demo;
using GalteVex.V2.AppUse.Desktop;

namespace GalteVex.V2.Academy.UI.Desktop.Demo;

/// <summary>
/// Drives Academy's <b>own</b> controls.
///
/// <para>
/// Everything below runs on the UI thread (<see cref="Dispatcher"/>):
/// the visual tree is only valid there.
/// </para>
/// </summary>
public sealed class InProcessDemoDriver : IDemoDriver
{
    public Task<DemoAvailability> CheckAsync(CancellationToken ct = default) =>
        // The Academy UI is the host process, so it is always ready.
        Task.FromResult(DemoAvailability.Ready);

    /// <summary>
    /// Returns null rather than a rectangle whenever the control cannot be measured yet, so the
    /// caller can simply poll until a usable position appears.
    /// </summary>
    public Task<DemoTargetRect?> LocateAsync(string target, CancellationToken ct = default) =>
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            var control = Find(target);
            if (control is null || !control.IsEffectivelyVisible)
            {
                return null;
            }

            var size = control.Bounds.Size;
            // A control that has not been laid out yet reports an empty size, which would give a
            // zero-area highlight rectangle.
            if (size.Width <= 0 || size.Height <= 0)
            {
                return null;
            }

            try
            {
                var origin = control.PointToScreen(new Point(0, 0));
                // Both corners are projected separately, so the width and height come out in
                // screen pixels and follow any display scaling. For example, a 100x40 control at
                // scale 1.5 whose origin maps to (200,300) yields the rectangle (200,300,150,60).
                var bottomRight = control.PointToScreen(new Point(size.Width, size.Height));
                return new DemoTargetRect(origin.X, origin.Y,
                    bottomRight.X - origin.X, bottomRight.Y - origin.Y);
            }
            catch
            {
                // No TopLevel yet (mid-navigation) — let the caller retry.
                return null;
            }
        }).GetTask();

    public Task<DemoStepResult> ExecuteAsync(DemoStep step, CancellationToken ct = default)
    {
        // Wait is handled before the dispatcher hop, so the delay never blocks the UI thread while
        // it runs.
        if (step.Action == "wait")
        {
            return WaitAsync(step.Value, ct);
        }

        return Dispatcher.UIThread.InvokeAsync(() =>
        {
            var control = Find(step.Target);
            if (control is null)
            {
                return DemoStepResult.Fail($"control '{step.Target}' was not found");
            }

            // Highlight and assert only look at a control, so they are still allowed on a disabled
            // one; every action that changes it is refused.
            if (!control.IsEffectivelyEnabled && step.Action is not ("highlight" or "assert"))
            {
                return DemoStepResult.Fail($"control '{step.Target}' is disabled");
            }

            // The scope is held while the chosen action runs and is disposed as the lambda
            // returns, after the result has been built.
            using var _ = AppUseActuationScope.Begin();
            return step.Action switch
            {
                // Highlight only brings the control on screen.
                "highlight" => Do(() => control.BringIntoView()),

                "focus" => Do(() => control.Focus()),

                "fill" => Fill(control, step.Value),

                "click" => Click(control),

                "select" => Select(control, step.Value),

                "toggle" => Toggle(control, step.Value),

                "assert" => Assert(control, step.Value),

                _ => DemoStepResult.Fail($"unknown action '{step.Action}'")
            };
        }).GetTask();
    }

    /// <summary>
    /// Targets that are missing or are not a TextBox are skipped silently, so a lesson reset never
    /// fails on a stale id.
    /// </summary>
    public Task ClearAsync(IReadOnlyList<string> targets, CancellationToken ct = default) =>
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            using var _ = AppUseActuationScope.Begin();
            foreach (var id in targets)
            {
                // Only text inputs are reset; labels/buttons have no content to clear.
                if (Find(id) is TextBox box)
                {
                    box.Text = string.Empty;
                }
            }
        }).GetTask();

    private static async Task<DemoStepResult> WaitAsync(string? value, CancellationToken ct)
    {
        // The value is a delay in milliseconds. For example, "1500" waits 1500 ms, "20000" is
        // clamped to 10000, "-5" is clamped to 0, and null or "abc" falls back to 500.
        var ms = int.TryParse(value, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? Math.Clamp(parsed, 0, 10000) : 500;
        await Task.Delay(ms, ct).ConfigureAwait(false);
        return DemoStepResult.Success;
    }

    private static DemoStepResult Do(Action action)
    {
        action();
        return DemoStepResult.Success;
    }

    private static DemoStepResult Fill(Control control, string? value)
    {
        // Only a real text input can be filled.
        if (control is TextBox box)
        {
            box.Text = value ?? string.Empty;
            return DemoStepResult.Success;
        }

        return DemoStepResult.Fail($"'{control.Name ?? control.GetType().Name}' is not a fillable text input");
    }

    private static DemoStepResult Click(Control control)
    {
        // Ask the control's automation peer whether it can be invoked, and invoke it
        // through that peer.
        var provider = ControlAutomationPeer.CreatePeerForElement(control)?.GetProvider<IInvokeProvider>();
        // A control whose automation peer has no invoke pattern, such as a plain TextBox, yields
        // no provider and fails here instead of receiving a synthetic click.
        if (provider is null)
        {
            return DemoStepResult.Fail($"'{control.Name ?? control.GetType().Name}' is not clickable");
        }

        provider.Invoke();
        return DemoStepResult.Success;
    }

    private static DemoStepResult Select(Control control, string? value)
    {
        if (control is not SelectingItemsControl selector)
        {
            return DemoStepResult.Fail($"'{control.Name ?? control.GetType().Name}' is not a selector");
        }

        if (value is null)
        {
            return DemoStepResult.Fail("select needs a value");
        }

        // "index:N" picks by position when the visible text is ambiguous.
        if (value.StartsWith("index:", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(value["index:".Length..], out var index))
        {
            // The range check runs against ItemCount so that a bad index becomes a step failure. A
            // prefix whose number does not parse, such as "index:x", skips this branch and is
            // matched as ordinary text.
            if (index < 0 || index >= selector.ItemCount)
            {
                return DemoStepResult.Fail($"index {index} out of range");
            }

            selector.SelectedIndex = index;
            return DemoStepResult.Success;
        }

        // Items is null when no item source exists, and that case is treated as an empty list, so
        // the step ends in the no-match failure.
        var items = selector.Items?.Cast<object?>().ToList() ?? new List<object?>();
        // An exact match, ignoring case, is preferred over a substring match. For example, with
        // items "Red" and "Dark Red", the value "red" picks index 0, while "dark" only succeeds
        // through the substring pass below and picks index 1.
        var match = items.FindIndex(i => string.Equals(i?.ToString(), value, StringComparison.OrdinalIgnoreCase));
        if (match < 0)
        {
            match = items.FindIndex(i => i?.ToString()?.Contains(value, StringComparison.OrdinalIgnoreCase) == true);
        }

        if (match < 0)
        {
            return DemoStepResult.Fail($"no item matching '{value}'");
        }

        selector.SelectedIndex = match;
        return DemoStepResult.Success;
    }

    private static DemoStepResult Toggle(Control control, string? value)
    {
        if (control is not ToggleButton toggle)
        {
            return DemoStepResult.Fail($"'{control.Name ?? control.GetType().Name}' is not a toggle");
        }

        // Not a plain not-IsChecked: the recipe must be able to turn
        // something ON or OFF deliberately, and 'toggle' twice from a stale
        // read would silently invert.
        toggle.IsChecked = string.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
        // Any value other than "on", including null, leaves the toggle unchecked.
        return DemoStepResult.Success;
    }

    private static DemoStepResult Assert(Control control, string? expected)
    {
        // Each control kind is reduced to the text a lesson author would see. A toggle reads as
        // "on" only when IsChecked is true, so an indeterminate state reads as "off". Other
        // controls fall back to ToString.
        var actual = control switch
        {
            TextBox box => box.Text,
            TextBlock label => label.Text,
            SelectingItemsControl selector => selector.SelectedItem?.ToString(),
            ToggleButton toggle => toggle.IsChecked == true ? "on" : "off",
            _ => control.ToString()
        };

        // The step passes on a trimmed, case-insensitive equality or when the actual text contains
        // the expected text. For example, actual "Hello World" passes for expected " hello world "
        // and for "World", but fails for "Goodbye".
        if (!string.Equals(actual?.Trim(), expected?.Trim(), StringComparison.OrdinalIgnoreCase)
            && !(expected is not null && actual?.Contains(expected, StringComparison.OrdinalIgnoreCase) == true))
        {
            return DemoStepResult.Fail($"expected '{expected}' but found '{actual}'");
        }

        return DemoStepResult.Success;
    }

    // ------------------------------------------------------------------
    // Locating controls
    // ------------------------------------------------------------------

    /// <summary>
    /// Resolves a target to a live control. Order:
    /// <list type="number">
    /// <item>the App-Use element registry;</item>
    /// <item>Avalonia's <see cref="StyledElement.Name"/> in the active window.</item>
    /// </list>
    /// </summary>
    private static Control? Find(string target)
    {
        if (string.IsNullOrWhiteSpace(target))
        {
            return null;
        }

        // A registry hit wins even if a different control in the window carries the same Name.
        if (ElementRegistry.Shared.TryGet(target, out var registered) && registered is not null)
        {
            return registered;
        }

        // Fall back to a tree search of the active window.
        var root = ActiveTopLevel();
        // The search is depth-first through the visual tree with ordinal, case-sensitive name
        // matching, and the first match found is used.
        return root?.GetVisualDescendants().OfType<Control>()
            .FirstOrDefault(c => string.Equals(c.Name, target, StringComparison.Ordinal));
    }

    /// <summary>
    /// On desktop the active window is preferred and MainWindow is used when none is active. In
    /// single-view mode the TopLevel that hosts MainView is used.
    /// </summary>
    private static Visual? ActiveTopLevel() =>
        Avalonia.Application.Current?.ApplicationLifetime switch
        {
            IClassicDesktopStyleApplicationLifetime d => d.Windows?.FirstOrDefault(w => w.IsActive) ?? d.MainWindow,
            ISingleViewApplicationLifetime s => s.MainView is null ? null : TopLevel.GetTopLevel(s.MainView),
            _ => null
        };
}
