/*
 * Builds the onboarding steps for only the services that are present; a step's completion is a
 * delegate asked again each time CompletedCount is read. Each service's Changed event calls
 * Refresh, which raises change notices for the counts so bindings read them again. With neither
 * service, Steps is empty and IsAllComplete is true, since 0 equals 0.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalteVex.V2.Core.Assistant;
using GalteVex.V2.Core.Notifications;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.Home.ViewModels;
using GalteVex.V2.Registration;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.UI.ViewModels;

/// <summary>
/// The Home onboarding checklist: register this install, and set up the assistant character when
/// the app has one. Completion is read live from the services and re-read when they change.
/// </summary>
public partial class OnboardingChecklistViewModel : ObservableObject
{
    private readonly IRegistrationService? _registration;
    private readonly INotificationService? _notifications;
    private readonly IAssistantSetupLauncher? _assistant;

    public OnboardingChecklistViewModel(
        IRegistrationService? registration = null,
        ITelemetryConsentService? telemetryConsent = null,
        INotificationService? notifications = null,
        ILogger<OnboardingChecklistViewModel>? logger = null,
        IAssistantSetupLauncher? assistantSetupLauncher = null)
    {
        _registration = registration;
        _notifications = notifications;
        _assistant = assistantSetupLauncher;
        // Registration comes first, then the assistant; the count and order of steps are fixed
        // after construction.
        var steps = new List<AppChecklistStep>();
        if (_registration is not null)
        {
            // Done once the current token records an email registration. Invoking only shows a
            // notification that points to Settings, and shows nothing without a notification
            // service.
            steps.Add(new AppChecklistStep
            {
                Title = "Register this app",
                Description = "Register with your email to hear about updates and to apply for Free Pro.",
                IsComplete = () => _registration.CurrentToken?.EmailRegistered is not null,
                Invoke = () => _notifications?.Notify("Register this app", "Open Settings and choose Register in the Registration card."),
            });
            _registration.Changed += (_, _) => Refresh();
        }
        if (_assistant is not null)
        {
            steps.Add(new AppChecklistStep
            {
                Title = "Set up your assistant",
                Description = "Pick the character that guides you through the app.",
                IsComplete = () => _assistant.IsSetUp,
                Invoke = _assistant.OpenSetup,
            });
            // Assistant setup changes also re-raise the counts.
            _assistant.Changed += (_, _) => Refresh();
        }
        Steps = steps;
    }

    public IReadOnlyList<AppChecklistStep> Steps { get; }

    /// <summary>
    /// Evaluated on every read by calling each step's IsComplete, so nothing is cached.
    /// </summary>
    public int CompletedCount => Steps.Count(s => s.IsComplete());
    public bool IsAllComplete => CompletedCount == Steps.Count;

    /// <summary>Re-reads which steps are done.</summary>
    public void Refresh()
    {
        // No state is stored, so raising these two notices is all a refresh needs.
        OnPropertyChanged(nameof(CompletedCount));
        OnPropertyChanged(nameof(IsAllComplete));
    }
}
