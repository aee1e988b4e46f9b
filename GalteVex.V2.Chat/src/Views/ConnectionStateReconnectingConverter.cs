/*
 * Turns a chat connection state into a boolean for bindings: true only for Reconnecting, and false
 * for other states and for null or non-enum values. Converting back throws.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using GalteVex.V2.Chat.ViewModels;

namespace GalteVex.V2.Chat.Views;

/// <summary>True while the room's connection is being replaced.</summary>
public sealed class ConnectionStateReconnectingConverter : IValueConverter
{
    public static ConnectionStateReconnectingConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is ChatConnectionState.Reconnecting;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
