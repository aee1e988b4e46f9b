/*
 * Runs a two-step reclaim of an earlier registration: an email address is sent to
 * RequestReclaimOtpAsync, and on success a 6-digit code plus that address go to
 * ConfirmReclaimAsync. The same flow exists twice, as a modal window whose XAML controls are found
 * by name and whose state lives in fields, and as an overlay card built in code whose state lives
 * in locals captured by click lambdas. Either way the caller gets true only after confirmation
 * succeeds. ShowAsync(Visual) chooses between the two forms.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using GalteVex.V2.Registration;
using GalteVex.V2.UI.Dialogs;

namespace GalteVex.V2.UI.Desktop.Dialogs;

public partial class ReclaimDialog : Window
{
    /// <summary>
    /// Registration service that both window handlers call, in order: send first, then confirm.
    /// </summary>
    private readonly IRegistrationService _registration;
    /// <summary>
    /// Becomes true only after ConfirmReclaimAsync returns true. ShowAsync(Window) reads it after
    /// the dialog closes, so closing by Cancel or the title bar leaves it false.
    /// </summary>
    private bool _success;
    /// <summary>
    /// Address accepted by the send step. ConfirmClicked passes it with the code, so confirmation
    /// depends on SendOtpClicked having succeeded first.
    /// </summary>
    private string _email = string.Empty;

    public ReclaimDialog(IRegistrationService registration)
    {
        _registration = registration;
        InitializeComponent();
    }

    /// <summary>
    /// Parameterless constructor that forwards a NoopRegistrationService to the main constructor.
    /// </summary>
    public ReclaimDialog() : this(new NoopRegistrationService()) { }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Copies the application's current theme variant and the owner's icon before showing modally.
    /// It then awaits the close and returns whatever _success holds.
    /// </summary>
    public static async Task<bool> ShowAsync(Window owner, IRegistrationService registration)
    {
        var dlg = new ReclaimDialog(registration);
        var rt = Avalonia.Application.Current?.ActualThemeVariant;
        if (rt is not null) dlg.RequestedThemeVariant = rt;
        if (owner.Icon is not null) dlg.Icon = owner.Icon;
        await dlg.ShowDialog(owner);
        return dlg._success;
    }

    // Uniform overlay for an in-page anchor — same card, no window.
    public static Task<bool> ShowAsync(Avalonia.Visual anchor, IRegistrationService registration)
    {
        // Resolution order: an overlay host found from the anchor wins. Otherwise the anchor's top
        // level is used if it is a Window. Otherwise the task completes false without showing
        // anything.
        var host = OverlayHostLocator.Find(anchor);
        if (host is not null) return ShowOverlayAsync(host, registration);
        if (TopLevel.GetTopLevel(anchor) is Window w) return ShowAsync(w, registration);
        return Task.FromResult(false);
    }

    /// <summary>
    /// Builds the same email and code steps in code. Locals captured by the lambdas stand in for
    /// the window's fields. The returned task completes once, with true on confirmation or false on
    /// cancel or close.
    /// </summary>
    private static Task<bool> ShowOverlayAsync(IOverlayHost host, IRegistrationService registration)
    {
        var tcs = new TaskCompletionSource<bool>();
        IOverlayHandle? handle = null;
        TextBox? emailBox = null;
        TextBlock? emailStatus = null;
        // Set only when a send succeeds; the confirm lambda reads it.
        string email = string.Empty;

        StackPanel? emailStep = null, otpStep = null;
        TextBox? otpBox = null;
        TextBlock? otpStatus = null;

        var title = new TextBlock { Text = "Reclaim previous registration", FontSize = 16, FontWeight = Avalonia.Media.FontWeight.SemiBold };
        var sub = new TextBlock
        {
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Opacity = 0.8,
            FontSize = 12,
            Text = "Enter the email address used for your earlier registration. We'll send a 6-digit code to that inbox; type it back here to bind your previous registration to this installation. The previous secret will be invalidated.",
        };
        emailBox = new TextBox { Watermark = "you@example.com" };
        emailStatus = new TextBlock { Opacity = 0.8, FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var emailCancelBtn = new Button { Content = "Cancel", MinWidth = 100, Padding = new Avalonia.Thickness(16, 8) };
        var sendBtn = new Button { Content = "Send code", MinWidth = 120, Padding = new Avalonia.Thickness(16, 8) };
        sendBtn.Classes.Add("Flat");
        sendBtn.Classes.Add("Accent");
        emailStep = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = "Email", FontWeight = Avalonia.Media.FontWeight.SemiBold },
                emailBox, emailStatus,
                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Children = { emailCancelBtn, sendBtn } },
            },
        };

        otpBox = new TextBox { Watermark = "000000", MaxLength = 6, FontFamily = new Avalonia.Media.FontFamily("Consolas,Menlo,monospace"), FontSize = 18, Width = 160, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        otpStatus = new TextBlock { Opacity = 0.8, FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var otpCancelBtn = new Button { Content = "Cancel", MinWidth = 100, Padding = new Avalonia.Thickness(16, 8) };
        var confirmBtn = new Button { Content = "Confirm", MinWidth = 120, Padding = new Avalonia.Thickness(16, 8) };
        confirmBtn.Classes.Add("Flat");
        confirmBtn.Classes.Add("Accent");
        // Hidden until the send step succeeds, so only one step shows at a time.
        otpStep = new StackPanel
        {
            Spacing = 8,
            IsVisible = false,
            Children =
            {
                new TextBlock { Text = "Enter the 6-digit code we emailed you", FontWeight = Avalonia.Media.FontWeight.SemiBold },
                otpBox, otpStatus,
                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Children = { otpCancelBtn, confirmBtn } },
            },
        };

        // Takes the background from the theme resource when it resolves to a brush, otherwise from
        // a fixed brush.
        var card = new Border
        {
            Background = ResolveBrush("SukiCardBackground") ?? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(0x2A, 0x2A, 0x2E)),
            CornerRadius = new Avalonia.CornerRadius(10),
            Padding = new Avalonia.Thickness(24),
            MinWidth = 360,
            MaxWidth = 460,
            Child = new StackPanel
            {
                Spacing = 14,
                Children = { title, sub, emailStep, otpStep },
            },
        };
        OverlayTheme.ApplyCard(card);
        // The handle must be assigned before the buttons can be clicked, because every closing
        // lambda uses it.
        handle = host.ShowOverlay(card);

        emailCancelBtn.Click += (_, _) => { tcs.TrySetResult(false); handle!.Close(); };
        otpCancelBtn.Click += (_, _) => { tcs.TrySetResult(false); handle!.Close(); };
        // Input is trimmed and must be non-empty and contain '@'. For example, " a@b " becomes
        // "a@b" and is sent, while "ab" shows the hint and makes no request.
        sendBtn.Click += async (_, _) =>
        {
            var addr = (emailBox.Text ?? string.Empty).Trim();
            if (addr.Length == 0 || !addr.Contains('@'))
            {
                emailStatus.Text = "Enter the email you used for the original registration.";
                return;
            }
            emailStatus.Text = "Sending code…";
            // On false the email step stays visible, so the user can edit the address and send
            // again.
            var ok = await registration.RequestReclaimOtpAsync(addr);
            if (!ok)
            {
                emailStatus.Text = "Couldn't send the code. Check the email or try again in a few minutes.";
                return;
            }
            email = addr;
            emailStep.IsVisible = false;
            otpStep.IsVisible = true;
            otpBox.Focus();
        };
        confirmBtn.Click += async (_, _) =>
        {
            var code = (otpBox.Text ?? string.Empty).Trim();
            // Only the length of the trimmed text is checked, so any six characters are sent.
            // MaxLength keeps typed input to six.
            if (code.Length != 6)
            {
                otpStatus.Text = "Enter the 6-digit code from your email.";
                return;
            }
            otpStatus.Text = "Verifying…";
            var ok = await registration.ConfirmReclaimAsync(email, code);
            if (!ok)
            {
                otpStatus.Text = "The code didn't match or has expired. Request a fresh code if it's been more than 15 minutes.";
                return;
            }
            // The result is set before Close, so the Closed continuation's TrySetResult(false)
            // finds the task already completed and has no effect.
            tcs.TrySetResult(true);
            handle!.Close();
        };

        // Covers closes that bypass the buttons, which then report false. TaskScheduler.Default
        // runs this off the UI thread; it only touches the completion source.
        handle.Closed.ContinueWith(_ => tcs.TrySetResult(false), TaskScheduler.Default);
        return tcs.Task;
    }

    /// <summary>
    /// Returns the resource for the current theme variant only if it exists and is an IBrush;
    /// otherwise it returns null.
    /// </summary>
    private static Avalonia.Media.IBrush? ResolveBrush(string key)
    {
        if (Avalonia.Application.Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out var v) && v is Avalonia.Media.IBrush b) return b;
        return null;
    }

    /// <summary>
    /// Window counterpart of the overlay send lambda, with the same checks and messages. Each
    /// control is looked up by name, and a missing control only skips its update.
    /// </summary>
    private async void SendOtpClicked(object? sender, RoutedEventArgs e)
    {
        var email = (this.FindControl<TextBox>("EmailBox")?.Text ?? string.Empty).Trim();
        var status = this.FindControl<TextBlock>("EmailStatus");

        if (email.Length == 0 || !email.Contains('@'))
        {
            if (status is not null) status.Text = "Enter the email you used for the original registration.";
            return;
        }

        if (status is not null) status.Text = "Sending code…";
        var ok = await _registration.RequestReclaimOtpAsync(email);
        if (!ok)
        {
            if (status is not null) status.Text = "Couldn't send the code. Check the email or try again in a few minutes.";
            return;
        }

        _email = email;
        if (this.FindControl<StackPanel>("EmailStep") is { } emailStep) emailStep.IsVisible = false;
        if (this.FindControl<StackPanel>("OtpStep") is { } otpStep) otpStep.IsVisible = true;
        this.FindControl<TextBox>("OtpBox")?.Focus();
    }

    /// <summary>
    /// Sends the code with the address saved by SendOtpClicked. On success it records _success
    /// before closing, so ShowAsync(Window) returns true.
    /// </summary>
    private async void ConfirmClicked(object? sender, RoutedEventArgs e)
    {
        var code = (this.FindControl<TextBox>("OtpBox")?.Text ?? string.Empty).Trim();
        var status = this.FindControl<TextBlock>("OtpStatus");

        if (code.Length != 6)
        {
            if (status is not null) status.Text = "Enter the 6-digit code from your email.";
            return;
        }

        if (status is not null) status.Text = "Verifying…";
        var ok = await _registration.ConfirmReclaimAsync(_email, code);
        if (!ok)
        {
            if (status is not null) status.Text = "The code didn't match or has expired. Request a fresh code if it's been more than 15 minutes.";
            return;
        }

        _success = true;
        Close();
    }

    /// <summary>
    /// Closes without touching _success, so ShowAsync(Window) returns false.
    /// </summary>
    private void CancelClicked(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
