/*
 * Wraps a consumer's tunable parameters as editable rows that read and write an
 * ITunableParameterStore under one scope. Each row reads its current value from the store once
 * when built, then starts a store write on every later edit; Number, Toggle and Choice are all
 * kept, but only the one matching the row's kind is shown. The tab view model builds the rows
 * through Load, and Reset All has each row restore its defaults and clear its saved override.
 */
using System.Collections.ObjectModel;
using GalteVex.V2.Core.Parameters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalteVex.V2.UI.Desktop.Parameters;

/// <summary>One editable row, bound to its live value. Changes write straight back into the
/// <see cref="ITunableParameterStore"/> under the consumer-chosen scope.</summary>
public sealed partial class TunableParameterItemViewModel : ObservableObject
{
    private readonly ITunableParameterStore _store;
    private readonly string _scope;
    private bool _suppress;

    public TunableParameterItemViewModel(ITunableParameterStore store, string scope, TunableParameter p)
    {
        _store = store;
        _scope = scope;
        Param = p;

        _suppress = true;
        // A stored value is used only when its type matches the field; otherwise that field takes
        // the declared default.
        object? current = store.GetValue(scope, p);
        _number = current is double d ? d : p.Default;
        _toggle = current is bool b ? b : p.ToggleDefault;
        // Fallback order is the stored string, then ChoiceDefault, then the first listed choice,
        // then empty; for example, choices ["Low","High"] with no default give "Low".
        _choice = current as string ?? p.ChoiceDefault ?? (p.Choices is { Count: > 0 } c ? c[0] : "");
        _suppress = false;
    }

    public TunableParameter Param { get; }

    public string Label => Param.Label;
    public string Description => Param.Description;
    public bool IsNumber => Param.Kind == TunableParameterKind.Number;
    public bool IsToggle => Param.Kind == TunableParameterKind.Toggle;
    public bool IsChoice => Param.Kind == TunableParameterKind.Choice;
    public double Minimum => Param.Min;
    public double Maximum => Param.Max;
    public double Step => Param.Step;
    public IReadOnlyList<string> Choices => Param.Choices ?? (IReadOnlyList<string>)Array.Empty<string>();

    /// <summary>The current numeric value as display text (trailing zeros trimmed).</summary>
    public string ValueDisplay => IsNumber ? FormatNumber(Number) + (string.IsNullOrEmpty(Param.Unit) ? "" : " " + Param.Unit) : "";

    [ObservableProperty] private double _number;
    [ObservableProperty] private bool _toggle;
    [ObservableProperty] private string _choice = "";

    partial void OnNumberChanged(double value)
    {
        OnPropertyChanged(nameof(ValueDisplay));
        // The write is started but not awaited, so each change, such as a slider step, goes to the
        // store at once.
        if (!_suppress) _ = _store.SetValueAsync(_scope, Param, value);
    }

    partial void OnToggleChanged(bool value)
    {
        if (!_suppress) _ = _store.SetValueAsync(_scope, Param, value);
    }

    partial void OnChoiceChanged(string value)
    {
        // An empty choice is never written to the store.
        if (!_suppress && !string.IsNullOrEmpty(value)) _ = _store.SetValueAsync(_scope, Param, value);
    }

    /// <summary>Restore this row's declared default and drop any saved override for it.</summary>
    public void ResetToDefault()
    {
        // Suppression stops the default assignments from being saved as overrides; ResetAsync then
        // removes the stored override.
        _suppress = true;
        Number = Param.Default;
        Toggle = Param.ToggleDefault;
        Choice = Param.ChoiceDefault ?? (Param.Choices is { Count: > 0 } c ? c[0] : "");
        _suppress = false;
        _ = _store.ResetAsync(_scope, Param);
        OnPropertyChanged(nameof(ValueDisplay));
    }

    /// <summary>
    /// Whole values print with no decimals, others with up to two: 3.0 gives "3" and 2.456 gives
    /// "2.46".
    /// </summary>
    private static string FormatNumber(double v) =>
        v == Math.Floor(v) ? ((long)v).ToString() : v.ToString("0.##");
}

/// <summary>
/// The "Parameters" settings tab for one consumer: owns its schema's rows and exposes Reset All.
/// Reusable by any .NET desktop consumer — build it with <see cref="Load"/>.
/// </summary>
public sealed partial class TunableParametersViewModel : ObservableObject
{
    public ObservableCollection<TunableParameterItemViewModel> Items { get; } = new();

    public bool HasParameters => Items.Count > 0;

    public void Load(ITunableParameterStore store, string scope, IReadOnlyList<TunableParameter>? schema)
    {
        // Rows are rebuilt from scratch, and a null schema leaves the tab empty with HasParameters
        // false.
        Items.Clear();
        if (schema is not null)
            foreach (var p in schema)
                Items.Add(new TunableParameterItemViewModel(store, scope, p));
        OnPropertyChanged(nameof(HasParameters));
    }

    [RelayCommand]
    private void ResetAll()
    {
        foreach (var item in Items) item.ResetToDefault();
    }
}
