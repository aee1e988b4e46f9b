/*
 * Each time the shared model-picker view attaches, this registers its named controls in the shared
 * element registry under fixed App-Use keys and opens a dialog-tracker scope for it. The callback
 * returns a scope object. Disposing that scope unregisters the same keys and closes the tracker
 * scope. Controls that FindControl does not find are skipped.
 */
using Avalonia.Controls;
using GalteVex.V2.AppUse.Desktop;
using GalteVex.V2.UI.Dialogs;

namespace GalteVex.V2.UI.Desktop.AppUse;

/// <summary>
/// Registers App-Use controls on the shared model-picker view while it is attached.
/// </summary>
internal static class ModelPickerAppUseBridge
{
    public static void Install()
    {
        ModelPickerView.OnAttachedForAppUse = static view =>
        {
            var registry = ElementRegistry.Shared;
            // Only keys that were actually registered go into this list, so disposal removes
            // nothing this attach did not add.
            var keys = new List<string>();

            Register("dialog-model-picker.runtime-list", view.FindControl<ListBox>("RuntimeList"));
            Register("dialog-model-picker.runtime-combo", view.FindControl<ComboBox>("RuntimeCombo"));
            Register("dialog-model-picker.refresh-catalogs", view.FindControl<Button>("RefreshCatalogsButton"));
            Register("dialog-model-picker.sort", view.FindControl<ComboBox>("SortCombo"));
            Register("dialog-model-picker.installed-only", view.FindControl<CheckBox>("InstalledOnlyCheck"));
            Register("dialog-model-picker.search", view.FindControl<TextBox>("ModelSearchBox"));

            // The tracker scope is opened after registration, and the returned scope owns both it
            // and the key list.
            var trackerScope = AppUseDialogTracker.Shared.Begin("dialog-model-picker");
            return new BridgeScope(registry, keys, trackerScope);

            void Register(string key, Control? control)
            {
                if (control is null) return;
                registry.Register(key, control);
                keys.Add(key);
            }
        };
    }

    private sealed class BridgeScope : IDisposable
    {
        private readonly ElementRegistry _registry;
        private readonly IReadOnlyList<string> _keys;
        private readonly IDisposable _trackerScope;
        private bool _disposed;

        public BridgeScope(ElementRegistry registry, IReadOnlyList<string> keys, IDisposable trackerScope)
        {
            _registry = registry;
            _keys = keys;
            _trackerScope = trackerScope;
        }

        public void Dispose()
        {
            // The flag makes a second Dispose a no-op, so keys are not unregistered twice and the
            // tracker scope is disposed only once.
            if (_disposed) return;
            _disposed = true;
            foreach (var key in _keys)
                _registry.Unregister(key);
            _trackerScope.Dispose();
        }
    }
}
