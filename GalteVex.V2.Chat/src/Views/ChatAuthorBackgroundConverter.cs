/*
 * Maps a message author string to a bubble brush: exactly "operator" gets the Operator brush, and
 * any other value, including null or a non-string, gets the User brush. Both brushes are built
 * once and shared by every binding through the static Instance.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace GalteVex.V2.Chat.Views;

/// <summary>The operator's bubbles are slate, the user's blue.</summary>
public sealed class ChatAuthorBackgroundConverter : IValueConverter
{
    public static ChatAuthorBackgroundConverter Instance { get; } = new();

    private static readonly IBrush Operator = new SolidColorBrush(Color.Parse("#475569"));
    private static readonly IBrush User = new SolidColorBrush(Color.Parse("#2563EB"));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value as string == "operator" ? Operator : User;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
