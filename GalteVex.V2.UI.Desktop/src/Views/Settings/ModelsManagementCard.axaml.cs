using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Hardware;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.Core.Providers;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Engine.Registry;
using GalteVex.V2.UI.Controls;
using GalteVex.V2.UI.Dialogs;
using GalteVex.V2.UI.ViewModels;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using SukiUI.Controls;
using Microsoft.Extensions.Logging;
using GalteVex.V2.UI.Caching;
using GalteVex.V2.Core.Recommendations;
using GalteVex.V2.Localization;

namespace GalteVex.V2.UI.Desktop.Views.Settings;

/// <summary>
/// Hostable models-management surface: lists the locally available models (a DataGrid when wide,
/// cards when narrow), opens the unified model picker to add models, and moves the models storage
/// folder. Built for the Settings page's <c>TabControl</c>.
/// </summary>
public partial class ModelsManagementCard : UserControl
{
    public ModelsManagementCard()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // Loaded fires on every re-attach, such as switching tabs. HasLoaded limits the
            // automatic refresh to the first time, and the refresh is not awaited.
            if (DataContext is ModelsManagementViewModel vm && !vm.HasLoaded)
                _ = vm.RefreshAsync();
        };
        // Registration runs on every attach and reads AppUseScreenId at that moment, so the screen
        // id must be set before the card is attached.
        AttachedToVisualTree += OnViewAttachedRegisterAppUseKeys;
    }
    /// <summary>
    /// The App Use screen id this hosted view belongs to ("settings", for the Settings Models tab). Set by
    /// its view-model instance so the elements this card exposes register under the right key namespace.
    /// </summary>
    public static readonly StyledProperty<string> AppUseScreenIdProperty =
        AvaloniaProperty.Register<ModelsManagementCard, string>(nameof(AppUseScreenId), "settings");

    public string AppUseScreenId
    {
        get => GetValue(AppUseScreenIdProperty);
        set => SetValue(AppUseScreenIdProperty, value);
    }

    /// <summary>
    /// The stable App Use key-part suffixes this view registers (screen id + ".&lt;suffix&gt;").
    /// </summary>
    public static readonly string[] AppUseSuffixes =
    {
        "models-add", "models-refresh", "models-search", "models-clear-search", "models-grid",
    };

    /// <summary>L3: register this view's actions under its page key once attached.</summary>
    private void OnViewAttachedRegisterAppUseKeys(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // These keys must stay in step with AppUseSuffixes: the screen id, a dot, then the suffix.
        var registry = GalteVex.V2.AppUse.Desktop.ElementRegistry.Shared;
        var p = AppUseScreenId;
        registry.Register(p + ".models-add", AddModelButton);
        registry.Register(p + ".models-refresh", RefreshModelsButton);
        registry.Register(p + ".models-search", ModelSearchBox);
        registry.Register(p + ".models-clear-search", ClearModelSearchButton);
        registry.Register(p + ".models-grid", ModelsGrid);
    }

    /// <summary>
    /// The single entry to the unified model picker: wires a <see cref="ModelPickerViewModel"/>
    /// (catalog source + ratings + hardware + telemetry + downloads + licensing + ranking) and
    /// opens <see cref="ModelPickerPresenter"/>.
    /// </summary>
    private async void OnAddModelClick(object? sender, RoutedEventArgs e)
    {
        var engine = ServiceLocator.Resolve<IAIEngineService>();
        var ratings = ServiceLocator.Resolve<IModelRatingService>();
        // Only the engine and ratings are required. The other services may resolve to null and are
        // passed on as they are. The engine must also implement IModelCatalogSource for the cast
        // below.
        if (engine == null || ratings == null)
            return;

        var hardware = ServiceLocator.Resolve<IHardwareProfileProvider>();
        var telemetry = ServiceLocator.Resolve<ITelemetryClient>();
        var downloads = ServiceLocator.Resolve<IDownloadCoordinator>();
        var licenses = ServiceLocator.Resolve<ILicenseService>();
        var freeModelPolicy = ServiceLocator.Resolve<IFreeModelPolicy>();
        var ranking = ServiceLocator.Resolve<IRankingService>();
        var consent = ServiceLocator.Resolve<ITelemetryConsentService>();
        var usage = ServiceLocator.Resolve<IModelUsageTracker>();
        var snapshots = ServiceLocator.Resolve<IPickerSnapshotStore>();
        var loggerFactory = ServiceLocator.Resolve<ILoggerFactory>();

        var picker = new ModelPickerViewModel(
            (IModelCatalogSource)engine,
            ratings,
            hardware,
            telemetry,
            null,
            downloads,
            licenses,
            freeModelPolicy,
            ranking,
            consent,
            usage,
            snapshots,
            loggerFactory?.CreateLogger<ModelPickerViewModel>(),
            ServiceLocator.Resolve<IInstalledModelIndex>(),
            ServiceLocator.Resolve<IOrgModelPolicy>());

        // Not awaited, so the picker opens without waiting for rankings.
        if (ranking != null)
            _ = ranking.RefreshAsync();

        var refreshers = ServiceLocator.ResolveAll<IModelCatalogRefresher>();
        // With no refreshers registered, the picker keeps its own RefreshCatalogsAsync.
        if (refreshers.Count > 0)
        {
            // One refresher failing does not stop the rest. Each exception becomes a "TypeName:
            // message" entry, and an empty list means every refresher succeeded.
            picker.RefreshCatalogsAsync = async ct =>
            {
                var errors = new List<string>();
                foreach (var refresher in refreshers)
                {
                    try
                    {
                        // A null result counts as no errors.
                        var refreshErrors = (await refresher.RefreshAsync(null, ct, true).ConfigureAwait(false))?.Errors;
                        if (refreshErrors != null && refreshErrors.Count > 0)
                            errors.AddRange(refreshErrors);
                    }
                    catch (Exception ex)
                    {
                        errors.Add(refresher.GetType().Name + ": " + ex.Message);
                    }
                }

                return errors;
            };
        }

        // Not awaited, so the picker shows while its data loads.
        _ = picker.LoadAsync();
        await ModelPickerPresenter.ShowAsync(this, picker);
    }

    
    /// <summary>
    /// Copies the model id held in the clicked control's <c>Tag</c> to the clipboard.
    /// </summary>
    private async void OnCopyModelIdClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control control) return;
        var id = control.Tag?.ToString();
        if (string.IsNullOrEmpty(id)) return;

        // With no top level there is no clipboard, and the copy is silently skipped.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard != null)
            await clipboard.SetTextAsync(id);

    }

    /// <summary>
    /// Picks a target folder (native folder picker), pre-flights the move (free space / path rules
    /// — never relocates without checking first), confirms with the exact byte count, then runs the
    /// relocation with live progress. On success offers an app restart; failures surface the
    /// error keys, translated.
    /// </summary>
    private async void OnMoveStorageClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ModelsManagementViewModel vm) return;
        // The view-model's storage service comes first, then the service locator. With neither,
        // nothing happens.
        var storage = vm.ModelStorage ?? ServiceLocator.Resolve<IModelStorageService>();
        if (storage == null) return;

        var top = TopLevel.GetTopLevel(this);
        if (top?.StorageProvider is not { } provider) return;

        var picked = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Tr.Get("Settings.Storage.PickerTitle"),
            AllowMultiple = false,
        });
        // Only the first pick is used. A folder with no local path ends the move here.
        var folder = picked is { Count: > 0 } ? picked[0].TryGetLocalPath() : null;
        if (string.IsNullOrEmpty(folder)) return;

        // Move into a dedicated models folder under the picked root rather than the picked path itself.
        var target = StorageLocation.SuggestCacheRootUnder(folder);
        // The pre-flight checks the derived target, not the folder the user picked.
        var pre = storage.Preflight(target);
        if (!pre.Ok)
        {
            await ConfirmDialog.ShowAsync(this, PreflightMessage(pre), Tr.Get("Common.Ok"));
            return;
        }

        var confirmMessage = Tr.Get("Settings.Storage.ConfirmMove",
            ModelsManagementViewModel.FormatBytes(pre.RequiredBytes), target);
        if (!string.IsNullOrWhiteSpace(vm.RelocateAdvisory))
            confirmMessage += "\n\n" + vm.RelocateAdvisory;
        if (!await ConfirmDialog.ShowAsync(this, confirmMessage,
                Tr.Get("Settings.Storage.MoveButton")))
            return;

        // Without an owning Window the progress dialog opens modeless.
        var window = top as Window;

        // The progress window must be closed unconditionally once the relocation finishes.
        using var cts = new CancellationTokenSource();
        var (win, bar, status) = BuildProgressWindow(cts);
        // ShowDialog is not awaited; the relocation starts while the dialog is open.
        if (window != null) win.ShowDialog(window);
        else win.Show();

        var progress = new Progress<RelocationProgress>(p => Dispatcher.UIThread.Post(() =>
        {
            // Progress is reported from the background relocation; every control update is posted
            // to the UI thread. For example, TotalBytes 2,000,000 and CopiedBytes 500,000 fill the
            // bar to 25%. With no total yet during copying or switching, the bar stays
            // indeterminate.
            bar.IsIndeterminate = p.TotalBytes <= 0
                && p.Stage is RelocationStage.Copying or RelocationStage.Switching;
            if (p.TotalBytes > 0)
            {
                bar.Maximum = p.TotalBytes;
                bar.Value = p.CopiedBytes;
            }
            status.Text = StageText(p);
        }));

        RelocationResult result;
        try
        {
            // Task.Run keeps any synchronous part of RelocateAsync off the UI thread.
            result = await Task.Run(() => storage.RelocateAsync(target, progress, cts.Token));
        }
        catch (Exception ex)
        {
            // A throw must still resolve to a concrete message, not leave the dialog spinning.
            result = RelocationResult.Failed("Storage.Error.CopyFailed", ex.Message);
        }
        finally
        {
            // Hide the dialog before reporting — no modal stacking, and the buttons are usable again.
            win.Close();
        }

        // Re-read the storage state either way so what's shown matches where storage actually points.
        await vm.RefreshStorageAsync();

        if (!result.Success)
        {
            // Show the error detail to the user; a cancelled move needs no message.
            if (result.ErrorKey != "Storage.Error.Cancelled")
            {
               // An empty string stands in for a missing ErrorArg so the message still formats.
               await ConfirmDialog.ShowAsync(this, Tr.Get(result.ErrorKey, result.ErrorArg ?? ""),
                   Tr.Get("Common.Ok"));
            }

            return;
        }

        // A successful result is expected to carry NewRoot. The restart happens only if the user
        // confirms.
        if (await ConfirmDialog.ShowAsync(this,
                Tr.Get("Settings.Storage.RestartPrompt", result.NewRoot!),
                Tr.Get("Settings.Storage.RestartNow")))
            RestartApp();
    }

    private (Window Window, ProgressBar Bar, TextBlock Status) BuildProgressWindow(
        CancellationTokenSource cts)
    {
        // Maximum 1 is a placeholder until the first report brings a byte total.
        var bar = new ProgressBar { Minimum = 0, Maximum = 1, IsIndeterminate = true, Width = 360, Height = 6 };
        var status = new TextBlock
        {
            Text = Tr.Get("Settings.Storage.Stage.Preparing"), TextWrapping = TextWrapping.Wrap, Opacity = 0.85,
        };
        var cancel = new Button { Content = Tr.Get("Common.Cancel"), HorizontalAlignment = HorizontalAlignment.Right };
        cancel.Click += (_, _) =>
        {
            // Cancel can throw from a registered callback, so it is guarded to keep the click from
            // crashing the dialog.
            try { cts.Cancel(); } catch { }
            // Disabling the button stops repeated cancels. The window itself closes only in the
            // move handler's finally.
            cancel.IsEnabled = false; // the copy is winding down; the dialog closes when it's done
        };
        var panel = new StackPanel
        {
            Spacing = 14, Margin = new Avalonia.Thickness(24),
            Children =
            {
                new TextBlock { Text = Tr.Get("Settings.Storage.MovingTitle"), FontWeight = FontWeight.SemiBold, FontSize = 15 },
                status,
                bar,
                cancel,
            },
        };
        var win = new Window
        {
            Title = Tr.Get("Settings.Storage.MovingTitle"),
            Content = panel,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
        return (win, bar, status);
    }

    /// <summary>
    /// Friendly current-stage text — never a bare percent.
    /// </summary>
    private static string StageText(RelocationProgress p) => p.Stage switch
    {
        RelocationStage.Copying or RelocationStage.Switching when p.TotalBytes > 0
            => Tr.Get("Settings.Storage.Stage.CopyingProgress",
                ModelsManagementViewModel.FormatBytes(p.CopiedBytes),
                ModelsManagementViewModel.FormatBytes(p.TotalBytes)),
        RelocationStage.Copying => Tr.Get("Settings.Storage.Stage.Copying"),
        RelocationStage.Switching => Tr.Get("Settings.Storage.Stage.Finalizing"),
        RelocationStage.Quiescing => Tr.Get("Settings.Storage.Stage.Quiescing"),
        RelocationStage.Committed => Tr.Get("Settings.Storage.Stage.Committed"),
        _ => Tr.Get("Settings.Storage.Stage.Preparing"),
    };

    /// <summary>Translated message for a failed pre-flight (keys + args).</summary>
    private static string PreflightMessage(RelocationPreflight pre) => pre.ErrorKey switch
    {
        "Storage.Preflight.NotEnoughSpace" => Tr.Get(pre.ErrorKey,
            ModelsManagementViewModel.FormatBytes(pre.RequiredBytes),
            ModelsManagementViewModel.FormatBytes(pre.FreeBytes)),
        _ => Tr.Get(pre.ErrorKey ?? "Storage.Preflight.Invalid", pre.ErrorArg ?? ""),
    };

    /// <summary>
    /// Restart to apply a new storage root: relaunch the same executable, then shut this process
    /// down.
    /// </summary>
    private static void RestartApp()
    {
        try
        {
            // A null ProcessPath or a failed launch skips the relaunch, but this process still
            // shuts down below. The new process starts before this one exits.
            var path = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(path))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
                    { UseShellExecute = true });
        }
        catch { }

        // Use the graceful desktop shutdown when that lifetime is present; otherwise end the
        // process directly.
        if (Avalonia.Application.Current?.ApplicationLifetime
            is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
            lifetime.Shutdown();
        else
            Environment.Exit(0);
    }
}
