using System;
using System.Collections.Generic;
using GalteVex.V2.Home.ViewModels;
using GalteVex.V2.Localization;

namespace GalteVex.V2.UI.Desktop.FileAssociation;

/// <summary>
/// Reusable "checklist" provider that offers the "make this app the default for
/// its file types" step. Each app composes this with a per-app
/// <see cref="FileAssociationRequest"/> and its own localized strings.
/// </summary>
public sealed class DefaultAppChecklistProvider : IAppChecklistProvider
{
    private readonly IFileAssociationService _service;
    private readonly FileAssociationRequest _request;
    private readonly string _titleKey;
    private readonly string _stepTitleKey;
    private readonly string _stepDescriptionKey;

    /// <param name="service">File-association service (typically DI-resolved).</param>
    /// <param name="request">Built with the app's own install layout.</param>
    /// <param name="titleKey">Per-app checklist card title key.</param>
    /// <param name="stepTitleKey">Per-app step title key.</param>
    /// <param name="stepDescriptionKey">Per-app step description key.</param>
    public DefaultAppChecklistProvider(
        IFileAssociationService service,
        FileAssociationRequest request,
        string titleKey,
        string stepTitleKey,
        string stepDescriptionKey)
    {
        _service = service;
        _request = request;
        _titleKey = titleKey;
        _stepTitleKey = stepTitleKey;
        _stepDescriptionKey = stepDescriptionKey;
    }

    /// <summary>
    /// Resolved on every read rather than cached in the constructor, so a language change shows up
    /// the next time the title is shown.
    /// </summary>
    public string Title => Tr.Get(_titleKey);

    /// <summary>
    /// Builds a fresh step list on each call; the step's completion check and action close over the
    /// service and request, not over a snapshot of state.
    /// </summary>
    public IReadOnlyList<AppChecklistStep> BuildSteps()
    {
        // On non-Windows platforms (or if the service is unsupported) we offer
        // no step at all rather than a broken button.
        if (!_service.IsSupported)
            return Array.Empty<AppChecklistStep>();

        // Exactly one step is ever offered: registration and the settings prompt cover every
        // extension in the request at once.
        return new[]
        {
            new AppChecklistStep
            {
                // Title and description are translated when the steps are built, so they follow
                // the language active at that moment.
                Title = Tr.Get(_stepTitleKey),
                Description = Tr.Get(_stepDescriptionKey),
                IsComplete = () => _service.GetState(_request).IsDefault,
                Invoke = () =>
                {
                    // Completion is re-read through IsComplete; the step itself
                    // only starts the registration and opens the settings page.
                    _ = _service.RegisterAndPromptAsync(_request);
                }
            }
        };
    }
}
