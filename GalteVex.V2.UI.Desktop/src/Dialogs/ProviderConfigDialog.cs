using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalteVex.V2.Core.Providers;
using GalteVex.V2.Engine.Backends.Cloud;
using GalteVex.V2.UI.Dialogs;

namespace GalteVex.V2.UI.Desktop.Dialogs;

/// <summary>
/// API key, base URL (and Azure deployment) of one cloud provider, saved in the credential store.
/// Shown as an overlay under an overlay host, else as a modal window.
/// </summary>
public static class ProviderConfigDialog
{
    /// <summary>
    /// Extras key of the deployment name. It is read back to prefill the box when the dialog
    /// reopens.
    /// </summary>
    public const string DeploymentExtra = "azure.deployment";

    public static async Task ShowAsync(Visual anchor, IProviderCredentialStore store, CloudProviderDefinition definition)
    {
        // The saved credential prefills the URL and deployment. The saved key is never put back in
        // the box; only the watermark says one exists.
        var existing = await store.GetAsync(definition.RuntimeId);
        var keyBox = new TextBox
        {
            PasswordChar = '•',
            Watermark = string.IsNullOrEmpty(existing?.ApiKey) ? "API key" : "API key (saved; leave empty to keep it)",
        };
        // The watermark shows the provider's default URL, which is used when the box is left
        // empty.
        var urlBox = new TextBox { Text = existing?.BaseUrl, Watermark = string.IsNullOrEmpty(definition.DefaultBaseUrl) ? "Base URL" : definition.DefaultBaseUrl };
        var deploymentBox = new TextBox
        {
            Text = existing?.Extras.GetValueOrDefault(DeploymentExtra),
            Watermark = "Deployment name",
            IsVisible = definition.RequiresDeployment,
        };
        var status = new TextBlock { Opacity = 0.8, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        var remove = new Button { Content = "Remove", IsVisible = existing is not null };
        var cancel = new Button { Content = "Cancel" };
        var save = new Button { Content = "Save" };
        OverlayTheme.ApplyButton(remove, primary: false);
        OverlayTheme.ApplyButton(cancel, primary: false);
        OverlayTheme.ApplyButton(save, primary: true);
        var card = new Border
        {
            Padding = new Thickness(24),
            CornerRadius = new CornerRadius(10),
            MinWidth = 360,
            MaxWidth = 480,
            Child = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = definition.DisplayName, FontSize = 16, FontWeight = FontWeight.SemiBold },
                    keyBox, urlBox, deploymentBox, status,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { remove, cancel, save },
                    },
                },
            },
        };
        OverlayTheme.ApplyCard(card);

        Action close;
        // Awaited at the end, so ShowAsync returns only once the dialog is closed.
        Task closed;
        if (OverlayHostLocator.Find(anchor) is { } host)
        {
            var handle = host.ShowOverlay(card);
            close = handle.Close;
            closed = handle.Closed;
        }
        else if (TopLevel.GetTopLevel(anchor) is Window owner)
        {
            var window = new Window
            {
                Title = definition.DisplayName,
                Content = card,
                SizeToContent = SizeToContent.WidthAndHeight,
                CanResize = false,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Icon = owner.Icon,
            };
            close = window.Close;
            // The click handlers below are attached in the same synchronous run, before any input
            // can be dispatched to the window.
            closed = window.ShowDialog(owner);
        }
        else
        {
            // With no overlay host and no window, nothing is shown or saved.
            return;
        }

        cancel.Click += (_, _) => close();
        remove.Click += async (_, _) =>
        {
            // Removal closes the dialog without any confirmation step.
            await store.RemoveAsync(definition.RuntimeId);
            close();
        };
        save.Click += async (_, _) =>
        {
            // An empty box keeps the saved key. With neither a typed key nor a saved one, the
            // dialog stays open with a message.
            var key = keyBox.Text?.Trim();
            if (string.IsNullOrEmpty(key))
                key = existing?.ApiKey;
            if (string.IsNullOrEmpty(key))
            {
                status.Text = "Enter the provider's API key.";
                return;
            }
            var baseUrl = urlBox.Text?.Trim();
            // A base URL is required only when the provider has no default. An empty one is stored
            // as null, not as "".
            if (string.IsNullOrEmpty(baseUrl) && string.IsNullOrEmpty(definition.DefaultBaseUrl))
            {
                status.Text = "Enter the base URL of your resource.";
                return;
            }
            // A copy of the saved extras, so other entries survive. An empty deployment box leaves
            // a saved deployment as it was.
            var extras = new Dictionary<string, string>(existing?.Extras ?? new());
            if (definition.RequiresDeployment && deploymentBox.Text?.Trim() is { Length: > 0 } deployment)
                extras[DeploymentExtra] = deployment;
            // The "with" expression keeps every other field of the saved credential.
            await store.SetAsync(definition.RuntimeId, (existing ?? new ProviderCredential()) with
            {
                ApiKey = key,
                BaseUrl = string.IsNullOrEmpty(baseUrl) ? null : baseUrl,
                Extras = extras,
            });
            close();
        };
        await closed;
    }
}
