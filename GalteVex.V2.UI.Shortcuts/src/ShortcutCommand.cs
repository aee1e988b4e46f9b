using Avalonia.Input;

namespace GalteVex.V2.UI.Shortcuts;

/// <summary>One command that can carry a keyboard shortcut.</summary>
public sealed record ShortcutCommand(string Id, string Label, string Category, KeyGesture? DefaultGesture = null);
