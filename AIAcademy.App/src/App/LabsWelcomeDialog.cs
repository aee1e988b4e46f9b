/*
 * Shows a modal terms window that the caller awaits for a yes-or-no answer. Accept closes it with
 * true and decline closes it with false. The body text is built once, in the constructor, from the
 * release's build id, its expiry date and its terms version. The theme styles the buttons and the
 * bordered card before the card becomes the window content.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalteVex.V2.UI.Dialogs;

namespace AIAcademy.App;

/// <summary>
/// The Labs terms shown before first use of a terms version. Accepting closes with true and turns
/// usage statistics on; declining (or closing the window) closes with false and the app exits.
/// </summary>
internal sealed class LabsWelcomeDialog : Window
{
    public LabsWelcomeDialog()
    {
        Title = "Welcome to AI Academy Labs";
        Width = 560;
        // Only the width is fixed at 560. The height follows the content, so longer wrapped text
        // makes the window taller, and the window cannot be resized.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        // CenterOwner places the window over the window that shows it as a dialog.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var accept = new Button { Content = "Accept and continue" };
        // The value passed to Close becomes the result of the awaited dialog, so true here means
        // the terms were accepted.
        accept.Click += (_, _) => Close(true);
        var decline = new Button { Content = "Decline and exit" };
        decline.Click += (_, _) => Close(false);
        // Decline gets the secondary style and accept the primary one, so the two choices look
        // different.
        OverlayTheme.ApplyButton(decline, primary: false);
        OverlayTheme.ApplyButton(accept, primary: true);

        // The heading reuses Title, so the window caption and the large heading always show the
        // same text.
        var content = new Border
        {
            Padding = new Thickness(28),
            Child = new StackPanel
            {
                Spacing = 16,
                Children =
                {
                    new TextBlock { Text = Title, FontSize = 24, FontWeight = FontWeight.SemiBold },
                    new TextBlock
                    {
                        Text = $"This is Labs build {AIAcademyLabsRelease.BuildId}: unfinished test software. It stops working on {AIAcademyLabsRelease.Options.ExpiresUtc:dd MMMM yyyy} and needs online time verification at each start.",
                        TextWrapping = TextWrapping.Wrap,
                    },
                    new TextBlock
                    {
                        Text = $"By accepting the Labs terms ({AIAcademyLabsRelease.TermsVersion}) you turn on anonymous usage statistics, so the team can see which parts of the build were tried. Your error-reporting choice stays as it is. Declining closes AI Academy.",
                        TextWrapping = TextWrapping.Wrap,
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { decline, accept },
                    },
                },
            },
        };
        OverlayTheme.ApplyCard(content);
        Content = content;
    }
}
