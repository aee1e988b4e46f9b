using Avalonia.Input;

namespace GalteVex.V2.UI.Shortcuts;

/// <summary>
/// The key bound to each command of a catalog. Stored as "id=gesture" entries joined by ';'
/// (e.g. "save=Ctrl+S;find=" where an empty gesture means the user removed it).
/// </summary>
public sealed class ShortcutMap
{
    private readonly Dictionary<string, KeyGesture?> _gestures = new(StringComparer.Ordinal);

    public ShortcutMap(IEnumerable<ShortcutCommand> catalog)
    {
        Commands = catalog.ToList();
        Reset();
    }

    public IReadOnlyList<ShortcutCommand> Commands { get; }

    public KeyGesture? GetGesture(string commandId) => _gestures.GetValueOrDefault(commandId);

    /// <summary>Binds <paramref name="gesture"/> to the command; any other command holding it loses it.</summary>
    public void SetGesture(string commandId, KeyGesture? gesture)
    {
        if (!_gestures.ContainsKey(commandId)) return;
        if (gesture is not null)
        {
            foreach (var other in _gestures.Where(g => g.Value == gesture).Select(g => g.Key).ToList())
                _gestures[other] = null;
        }
        _gestures[commandId] = gesture;
    }

    /// <summary>Every command back to its default gesture.</summary>
    public void Reset()
    {
        foreach (var command in Commands)
            _gestures[command.Id] = command.DefaultGesture;
    }

    /// <summary>Starts from the defaults and applies the saved entries; unknown ids and unreadable keys are skipped.</summary>
    public void Parse(string? config)
    {
        Reset();
        foreach (var entry in (config ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var eq = entry.IndexOf('=');
            if (eq <= 0 || !_gestures.ContainsKey(entry[..eq])) continue;
            var text = entry[(eq + 1)..].Trim();
            try
            {
                SetGesture(entry[..eq], text.Length == 0 ? null : KeyGesture.Parse(text));
            }
            catch (Exception ex) when (ex is ArgumentException or FormatException)
            {
            }
        }
    }

    public string Serialize()
        => string.Join(";", Commands.Select(c => $"{c.Id}={_gestures[c.Id]}"));

    public bool TryMatch(Key key, KeyModifiers modifiers, out string commandId)
    {
        foreach (var (id, gesture) in _gestures)
        {
            if (gesture is not null && gesture.Key == key && gesture.KeyModifiers == modifiers)
            {
                commandId = id;
                return true;
            }
        }
        commandId = string.Empty;
        return false;
    }
}
