using Avalonia.Data.Converters;

namespace GalteVex.V2.UI.Desktop.Library;

/// <summary>Value converters shared by the Library card templates.</summary>
public static class LibraryConverters
{
    /// <summary>Pinned flag → pin glyph kind for the pin toggle (Pin / PinOutline).</summary>
    public static readonly IValueConverter PinKind =
        new FuncValueConverter<bool, string>(pinned => pinned ? "Pin" : "PinOutline");
}
