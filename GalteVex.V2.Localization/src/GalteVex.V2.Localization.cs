/*
 * Provides shared localized text objects that notify listeners when the culture changes.
 * GetOrCreate returns one instance per key and default pair, and Value reads the text from the
 * service in Tr.Current. When that service raises CurrentCultureChanged, the instance raises
 * PropertyChanged for Value so that bound views read the new text.
 */
namespace GalteVex.V2.Localization
{
    public sealed class LocalizedString : global::System.ComponentModel.INotifyPropertyChanged
    {
        private static readonly global::System.Collections.Concurrent.ConcurrentDictionary<string, LocalizedString> s_cache =
            new global::System.Collections.Concurrent.ConcurrentDictionary<string, LocalizedString>();

        private readonly string _key;
        private readonly string? _default;
        private ILocalizationService? _subscribedTo;

        private LocalizedString(string key, string? defaultValue)
        {
            _key = key;
            _default = defaultValue;
            AttachServiceListener();
        }

        public static LocalizedString GetOrCreate(string key, string? defaultValue = null)
        {
            // A null default caches under the bare key; otherwise key "Save" with default "Save
            // file" caches under "Save|Save file".
            string cacheKey = defaultValue == null ? key : key + "|" + defaultValue;
            return s_cache.GetOrAdd(cacheKey, _ => new LocalizedString(key, defaultValue));
        }

        public string Value
        {
            get
            {
                ILocalizationService? service = Tr.Current;
                if (service == null)
                {
                    return _default ?? _key;
                }
                // Tr.Current may have been replaced since construction, so the subscription is
                // moved to the service actually used for the lookup.
                if (!ReferenceEquals(service, _subscribedTo))
                {
                    AttachServiceListener();
                }
                string text = service.Get(_key);
                // A result equal to the key is treated as a missing translation, so a given
                // default wins.
                if (text == _key && _default != null)
                {
                    return _default;
                }
                return text;
            }
        }

        public event global::System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        private void AttachServiceListener()
        {
            if (_subscribedTo != null)
            {
                _subscribedTo.CurrentCultureChanged -= OnCultureChanged;
            }
            _subscribedTo = Tr.Current;
            if (_subscribedTo != null)
            {
                _subscribedTo.CurrentCultureChanged += OnCultureChanged;
            }
        }

        private void OnCultureChanged(object? sender, global::System.EventArgs e)
        {
            PropertyChanged?.Invoke(this, new global::System.ComponentModel.PropertyChangedEventArgs(nameof(Value)));
        }

        /// <summary>
        /// Later GetOrCreate calls build new instances; instances already returned stay in use.
        /// </summary>
        public static void ClearCacheForTesting()
        {
            s_cache.Clear();
        }
    }
}
