using Avalonia.Styling;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using GalteVex.V2.Assistant;
using GalteVex.V2.Core;
using GalteVex.V2.Core.Assistant;
using GalteVex.V2.Core.Notifications;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.Features;
using GalteVex.V2.Localization;
using GalteVex.V2.Registration;
using GalteVex.V2.Training.Views;
using GalteVex.V2.UI.Desktop.ViewModels;
using System.Diagnostics;

namespace GalteVex.V2.Training;

/// <summary>
/// DI registration for the Training feature module. Call
/// <c>services.AddTraining(options)</c> from your app's <c>Program.cs</c>.
/// The host app must also register the shell services this module resolves
/// (<c>ShellViewModel</c> and the assistant character store).
/// </summary>
public static class TrainingServiceCollectionExtensions
{
    public static IServiceCollection AddTraining(
        this IServiceCollection services,
        TrainingOptions options)
    {
        services.AddDesktopAssistant();
        // Plain AddSingleton, so calling AddTraining twice registers two TrainingOptions;
        // resolving TrainingOptions then returns the last one.
        services.AddSingleton(options);
        // Default undo provider — no-op. Apps can register their own
        // implementation before calling AddTraining.
        services.TryAddSingleton<ITrainingUndoProvider, NullTrainingUndoProvider>();
        // TryAdd keeps any TrainingInteractionService the app registered first. Notifications are
        // optional (GetService), but ShellViewModel is required, so resolution throws if the host
        // has not registered it.
        services.TryAddSingleton(sp => new TrainingInteractionService(
            sp.GetRequiredService<ShellViewModel>(),
            sp,
            sp.GetRequiredService<TrainingOptions>(),
            sp.GetRequiredService<ITrainingUndoProvider>(),
            sp.GetService<INotificationService>()));

        // TrainingViewModel is a singleton; the TrainingView user control
        // itself is transient, so every navigation gets a fresh view tree
        // bound to the same VM.
        services.TryAddSingleton(sp =>
        {
            // Decorate Help URLs through the registered tracking-link
            // decorator. Null decorator → URL passes through unchanged.
            var decorator = sp.GetService<ITrackingLinkDecorator>();
            // The decorator is captured once when the view model is built, so a decorator
            // registered later does not affect it.
            return new TrainingViewModel(
                sp.GetRequiredService<TrainingInteractionService>(),
                sp.GetRequiredService<TrainingOptions>(),
                sp.GetService<IAppSettingsStore>(),
                sp.GetService<IRegistrationService>(),
                url => OpenExternalUrl(decorator is null ? url : decorator.Decorate(url, "help", null)),
                sp.GetService<AssistantController>());
        });
        // Transient, so each resolve builds a new view.
        services.AddTransient<TrainingView>();

        // The module itself registers the Training nav item; registering
        // Training in DI is the only opt-in needed.
        services.AddSingleton<IFeatureModule, TrainingFeatureModule>();

        // Resolution requires AssistantCharacterStore from the host; an app's own launcher
        // registered earlier wins.
        services.TryAddSingleton<IAssistantSetupLauncher>(sp =>
            new DesktopAssistantSetupLauncher(sp, sp.GetRequiredService<AssistantCharacterStore>()));

        return services;
    }

    private static void OpenExternalUrl(string url)
    {
        // Null, empty or whitespace URLs return here before Process.Start is reached.
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            // UseShellExecute = true hands the URL to the OS shell, which opens it in the default
            // browser; with false, .NET would try to run the URL as an executable and fail.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // No browser handler / shell not available — ignore silently.
        }
    }
}
