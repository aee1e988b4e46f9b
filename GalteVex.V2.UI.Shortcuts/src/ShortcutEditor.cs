/*
 * Builds Avalonia controls that edit a ShortcutMap. Each command gets a row with its label, a
 * gesture button and a clear button, grouped under category headings. Clicking the gesture button
 * starts capture, and the next non-modifier key with its modifiers becomes the binding. Escape or
 * losing focus cancels. Every edit goes to the map, then all buttons are redrawn and Changed
 * fires.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace GalteVex.V2.UI.Shortcuts;

/// <summary>
/// Lists the map's commands by category. Clicking a shortcut waits for the next key
/// combination and binds it; <see cref="Changed"/> fires after every edit.
/// </summary>
public sealed class ShortcutEditor(
    ShortcutMap map,
    Func<ShortcutCommand, string> commandLabel,
    Func<string, string> categoryLabel,
    ShortcutEditorChrome chrome)
{
    /// <summary>
    /// Pressing a modifier alone does not end capture, so Ctrl+Shift+K waits for the K.
    /// </summary>
    private static readonly Key[] s_modifierKeys =
        [Key.LeftCtrl, Key.RightCtrl, Key.LeftShift, Key.RightShift, Key.LeftAlt, Key.RightAlt, Key.LWin, Key.RWin];

    private readonly List<(ShortcutCommand Command, Button Button)> _rows = [];

    public event EventHandler? Changed;

    public Control Build()
    {
        // Build starts a fresh row list, so later refreshes update only the controls of the latest
        // build.
        _rows.Clear();
        var panel = new StackPanel { Spacing = 6, Margin = new Thickness(4) };
        foreach (var group in map.Commands.GroupBy(c => c.Category))
        {
            panel.Children.Add(new TextBlock
            {
                Text = categoryLabel(group.Key),
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(0, 8, 0, 2),
            });
            foreach (var command in group)
                panel.Children.Add(BuildRow(command));
        }

        var reset = new Button { Content = chrome.ResetAllText, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
        reset.Click += (_, _) =>
        {
            map.Reset();
            Edited();
        };
        panel.Children.Add(reset);
        // Fills the gesture buttons from the map before the panel is shown.
        Refresh();
        return new ScrollViewer { Content = panel };
    }

    private Grid BuildRow(ShortcutCommand command)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 8 };
        row.Children.Add(new TextBlock { Text = commandLabel(command), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });

        var gesture = new Button { MinWidth = 140 };
        // Each row has its own capture flag, held by the handlers below.
        var capturing = false;
        gesture.Click += (_, _) =>
        {
            capturing = true;
            gesture.Content = chrome.PressKeysText;
            gesture.Focus();
        };
        // Moving away without a key press drops capture and restores the button's text.
        gesture.LostFocus += (_, _) =>
        {
            capturing = false;
            Refresh();
        };
        gesture.KeyDown += (_, e) =>
        {
            // Keys pressed while not capturing, or modifiers alone, are left unhandled for other
            // handlers.
            if (!capturing || s_modifierKeys.Contains(e.Key)) return;
            e.Handled = true;
            capturing = false;
            // Only a bare Escape cancels; Shift+Escape, for example, is bound like any other
            // gesture.
            if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None)
            {
                Refresh();
                return;
            }
            // The map takes this gesture away from any other command, which is why Edited redraws
            // every row.
            map.SetGesture(command.Id, new KeyGesture(e.Key, e.KeyModifiers));
            Edited();
        };
        Grid.SetColumn(gesture, 1);
        row.Children.Add(gesture);

        var clear = new Button { Content = chrome.ClearText };
        clear.Click += (_, _) =>
        {
            // A null gesture leaves the command unbound rather than restoring its default.
            map.SetGesture(command.Id, null);
            Edited();
        };
        Grid.SetColumn(clear, 2);
        row.Children.Add(clear);

        _rows.Add((command, gesture));
        return row;
    }

    private void Edited()
    {
        Refresh();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>One edit can take a gesture from another command, so every row is redrawn.</summary>
    private void Refresh()
    {
        foreach (var (command, button) in _rows)
            button.Content = map.GetGesture(command.Id)?.ToString() ?? chrome.NotSetText;
    }
}
