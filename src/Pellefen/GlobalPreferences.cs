/*
 * Wraps a single, lazily created preferences store behind static get, set and clear calls.
 * PreferenceChanged is raised after each set so other code can react, such as the theme switch in
 * Program. Every call creates the store on first use, and Start seeds the Theme key with Light
 * when it is absent.
 */
using Avalonia.Preferences;
using Serilog.Sinks.File;
using System;
using System.Security.Cryptography;

namespace Pellefen
{
    public static class GlobalPreferences
    {
        public static EventHandler<PreferenceChangedEventArgs> PreferenceChanged;

        private static Preferences _Preferences;

        public static void Start()
        {
            if (_Preferences == null)
            {
                _Preferences = new Preferences(null);

                if (!_Preferences.ContainsKey("Theme"))
                    _Preferences.Set("Theme", PellefenTheme.Light);
            }
        }

        public static T Get<T>(string key)
        {
            if (_Preferences == null)
                Start();

            // For value types the result is never null, so a missing key gives default(T) instead
            // of throwing; only reference types can reach the exception.
            var value = _Preferences.Get<T>(key, default);
            if (value == null)
            {
                throw new Exception("Preference " + key + " not found");
            }

            return value;


        }

        public static void Set<T>(string key, T value)
        {
            if (_Preferences == null)
                Start();

            _Preferences?.Set<T>(key, value);

            PreferenceChanged?.Invoke(null, new PreferenceChangedEventArgs(key));
        }

        public static void Clear()
        {
            if (_Preferences == null)
                Start();

            _Preferences?.Clear();
        }

    }

    public class PreferenceChangedEventArgs : EventArgs
    {
        public string Key { get; }

        public PreferenceChangedEventArgs(string key)
        {
            Key = key;
        }
    }
}
