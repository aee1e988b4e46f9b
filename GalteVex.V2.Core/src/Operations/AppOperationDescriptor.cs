using GalteVex.V2.Core.Parameters;
using System.Collections.Generic;

namespace GalteVex.V2.Core.Operations
{
    /// <summary>
    /// A single list entry for a parameter with a fixed set of options: the
    /// value the operation consumes (<paramref name="Value"/>), the human label shown in the UI
    /// (<paramref name="Name"/>), and an optional blurb shown next to that label.
    /// </summary>
    public sealed record AppOperationParameterOption(string Value, string Name, string? Description = null);

    /// <summary>
    /// A single parameter exposed by an <see cref="AppOperationDescriptor"/>. The model only
    /// describes the shape, it never launches or mutates anything.
    /// </summary>
    public sealed record AppOperationParameterDescriptor(
        string Key,
        string Name,
        AppOperationParameterKind Kind,
        string? Description = null,
        string? DefaultValue = null,
        bool Required = false,
        IReadOnlyList<AppOperationParameterOption>? Options = null);

    /// <summary>
    /// An application-level operation an AI (or a command palette) can offer or launch.
    /// <see cref="SupportsHeadless"/>, <see cref="SupportsAiSelection"/>, <see cref="IsUndoable"/>
    /// and <see cref="Safety"/> describe how the operation may be offered.
    /// </summary>
    public sealed record AppOperationDescriptor(
        string Id,
        string Name,
        string Description,
        string Category,
        AppOperationTargetRequirement TargetRequirement,
        IReadOnlyList<AppOperationParameterDescriptor> Parameters,
        string? Icon = null,
        bool SupportsHeadless = true,
        bool SupportsAiSelection = true,
        bool IsUndoable = true,
        AppOperationSafety Safety = AppOperationSafety.Reversible);
}
