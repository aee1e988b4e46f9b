/*
 * Shows a fixed-width, non-resizable window when a Labs release check fails, with the title and
 * message chosen by whether the verdict is Expired. An expired build offers only the Labs page and
 * Exit. Any other failure also offers a retry button that awaits the supplied delegate. An Ok
 * result launches a new copy of the current executable and closes this window. Process launches go
 * through the shell, and any exception they throw is discarded.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalteVex.V2.Labs;
using GalteVex.V2.UI.Dialogs;

namespace AIAcademy.App;

internal sealed class LabsStatusWindow : Window
{
    /// <summary>
    /// Shared by the constructor and the retry handler, which overwrites it with progress text and
    /// then with the result's reason.
    /// </summary>
    private readonly TextBlock _status;

    public LabsStatusWindow(LabsReleaseStatus releaseStatus, Func<Task<LabsReleaseStatus>> retry)
    {
        // Any verdict other than Expired is shown as unverifiable, using the status's own Reason
        // text.
        var expired = releaseStatus.Verdict == LabsReleaseVerdict.Expired;
        Title = expired
            ? "AI Academy Labs has expired"
            : "AI Academy Labs could not be verified";
        Width = 560;
        MinWidth = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        _status = new TextBlock
        {
            Text = expired
                ? $"This unfinished test build reached its hard stop on {AIAcademyLabsRelease.Options.ExpiresUtc:dd MMMM yyyy}. It cannot be used again. Visit the Labs page for a newer build or the production release."
                : releaseStatus.Reason,
            TextWrapping = TextWrapping.Wrap
        };

        var openLabs = new Button { Content = "Open AI Academy Labs page" };
        openLabs.Click += static (_, _) => OpenUrl(AIAcademyLabsRelease.AppPageUrl);

        // Expired builds get no retry button, so only non-expired failures can be re-verified from
        // here.
        var retryButton = new Button { Content = "Retry verification", IsVisible = !expired };
        retryButton.Click += async (_, _) =>
        {
            // Disabled while the check runs so repeated clicks cannot start overlapping
            // verifications. It is re-enabled only when the result is not Ok.
            retryButton.IsEnabled = false;
            _status.Text = "Verifying trusted time…";
            var result = await retry();
            if (result.Verdict == LabsReleaseVerdict.Ok)
            {
                _status.Text = "Verified. Restarting AI Academy Labs…";
                // The new instance is launched before this window closes, and Close runs whether
                // or not the launch succeeded.
                RestartCurrentProcess();
                Close();
                return;
            }

            // Any non-Ok verdict, including Expired, shows its reason and makes the button
            // clickable again.
            _status.Text = result.Reason;
            retryButton.IsEnabled = true;
        };

        var exit = new Button { Content = "Exit" };
        exit.Click += (_, _) => Close();

        OverlayTheme.ApplyButton(openLabs, primary: false);
        OverlayTheme.ApplyButton(retryButton, primary: true);
        OverlayTheme.ApplyButton(exit, primary: false);

        var content = new Border
        {
            Padding = new Thickness(28),
            Child = new StackPanel
            {
                Spacing = 16,
                Children =
                {
                    new Border
                    {
                        Background = Brush.Parse("#B45309"),
                        Padding = new Thickness(8, 5),
                        CornerRadius = new CornerRadius(5),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Child = new TextBlock { Text = "LABS PREVIEW — NOT PRODUCTION SOFTWARE", Foreground = Brushes.White, FontWeight = FontWeight.Bold }
                    },
                    new TextBlock { Text = Title, FontSize = 24, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                    _status,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { openLabs, retryButton, exit }
                    }
                }
            }
        };
        OverlayTheme.ApplyCard(content);
        Content = content;
    }

    private static void RestartCurrentProcess()
    {
        // ProcessPath can be null or blank, and in that case no restart is attempted.
        var executablePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return;
        }

        try
        {
            // Shell execution starts the executable as a separate process, and any launch
            // exception is swallowed.
            Process.Start(new ProcessStartInfo(executablePath) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Hands the URL to the shell so the system's default handler opens it, and the caller gets no
    /// signal if this fails.
    /// </summary>
    internal static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
        }
    }
}
