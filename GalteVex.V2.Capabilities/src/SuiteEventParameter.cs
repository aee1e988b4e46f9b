namespace GalteVex.V2.Capabilities;

/// <summary>
/// One <c>key</c>/<c>label</c> pair as declared by a
/// <see cref="CapabilityCategories.EventTrigger"/> capability in its
/// <see cref="CapabilityDescriptor.Settings"/> under key
/// <see cref="SettingsKeys.EventTriggerParameters"/> — a UI hint for the <see cref="SuiteEvent"/>
/// parameters that trigger emits (nothing enforces which keys a trigger actually sets).
/// </summary>
public sealed record SuiteEventParameter(string Key, string Label);
