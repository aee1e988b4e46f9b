/*
 * Maps a message author string to bubble alignment for bindings: exactly "operator" goes left, and
 * any other value, including null or a non-string, goes right. Converting back throws.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Layout;

namespace GalteVex.V2.Chat.Views;

/// <summary>The operator's bubbles sit left, the user's right.</summary>
public sealed class ChatAuthorAlignmentConverter : IValueConverter
{
    public static ChatAuthorAlignmentConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value as string == "operator" ? HorizontalAlignment.Left : HorizontalAlignment.Right;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
