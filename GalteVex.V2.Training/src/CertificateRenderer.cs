/*
 * Draws a fixed-size completion certificate as a tree of Avalonia controls and returns it as PNG
 * bytes. A root border sets the canvas size and background. An inner framed border holds a
 * centered stack of text lines built by the Text helper. The tree goes through a measure and
 * arrange pass, then is rasterized into a bitmap and saved to a memory stream.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace GalteVex.V2.Training;

public static class CertificateRenderer
{
    /// <summary>
    /// Canvas size in layout units, and also the bitmap size in pixels because rendering uses 96
    /// DPI.
    /// </summary>
    private const int Width = 1100;
    private const int Height = 780;

    /// <summary>Renders a completion certificate into a PNG byte array. The verify URL is built from the branding's base URL and the certificate ID.</summary>
    public static byte[] RenderPng(TrainingBranding branding, string learnerName, string courseTitle, DateTimeOffset issuedUtc, string certificateId)
    {
        // Trailing slashes are trimmed so there is exactly one separator: base "site/" or "site"
        // with ID "C1" both give "site/C1".
        var verifyUrl = branding.VerifyUrlBase.TrimEnd('/') + "/" + certificateId;
        var root = new Border
        {
            Width = Width,
            Height = Height,
            Background = new SolidColorBrush(Color.Parse("#0B1020")),
            Padding = new Thickness(48),
        };
        var frame = new Border
        {
            BorderBrush = new SolidColorBrush(Color.Parse("#C9A227")),
            BorderThickness = new Thickness(3),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(48),
        };
        var stack = new StackPanel { Spacing = 14, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(Text(branding.HeaderText, 18, FontWeight.SemiBold, "#C9A227", 4));
        stack.Children.Add(Text("Certificate of Completion", 40, FontWeight.Bold, "#FFFFFF"));
        stack.Children.Add(Text("This certifies that", 18, FontWeight.Normal, "#9AA4B2"));
        // A null, empty or whitespace-only name is replaced with a generic phrase, so the line
        // never renders blank.
        stack.Children.Add(Text(string.IsNullOrWhiteSpace(learnerName) ? "A registered operator" : learnerName, 34, FontWeight.Bold, "#FFFFFF"));
        stack.Children.Add(Text("has completed the training course", 18, FontWeight.Normal, "#9AA4B2"));
        stack.Children.Add(Text(courseTitle, 28, FontWeight.SemiBold, "#C9A227"));
        stack.Children.Add(Text($"Issued {issuedUtc:yyyy-MM-dd} UTC", 16, FontWeight.Normal, "#9AA4B2"));
        stack.Children.Add(Text("Certificate ID: " + certificateId, 13, FontWeight.Normal, "#6B7280"));
        stack.Children.Add(Text("Verify: " + verifyUrl, 12, FontWeight.Normal, "#6B7280"));
        frame.Child = stack;
        root.Child = frame;

        // The tree is never attached to a window, so layout must be run by hand here. Without it
        // the controls have no bounds and render nothing.
        var size = new Size(Width, Height);
        root.Measure(size);
        root.Arrange(new Rect(size));
        root.UpdateLayout();
        // At 96 DPI one layout unit is one pixel, so the 1100x780 layout fills the bitmap exactly.
        var bmp = new RenderTargetBitmap(new PixelSize(Width, Height), new Vector(96, 96));
        bmp.Render(root);
        using var ms = new MemoryStream();
        // Bitmap.Save writes PNG, which is why the returned bytes are a PNG file.
        bmp.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Wrapping plus centering lets a long name, title or URL break onto more centered lines inside
    /// the frame.
    /// </summary>
    private static TextBlock Text(string text, double size, FontWeight weight, string color, double letterSpacing = 0) =>
        new() { Text = text, FontSize = size, FontWeight = weight, Foreground = new SolidColorBrush(Color.Parse(color)), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, LetterSpacing = letterSpacing, TextWrapping = TextWrapping.Wrap };
}
