/*
 * Reads and writes named string and integer values under a fixed subkey of the current user's
 * registry hive. The key is opened, or created, once in the constructor and is held until Dispose.
 * If opening fails, the key stays null, setters and Delete do nothing, and GetInt and HasValue
 * fall back.
 */
using System;
using Microsoft.Win32;

namespace Solnevik.AtConfig
{
    internal sealed class AppSettings : IDisposable
    {
        private const string RegistryPath = @"Software\brideno\OBVINEX";
        private readonly RegistryKey _key;

        public AppSettings()
        {
            try
            {
                _key = Registry.CurrentUser.CreateSubKey(RegistryPath, true);
            }
            catch
            {
                _key = null;
            }
        }

        public string GetString(string name, string fallback = "")
        {
            return Convert.ToString(_key?.GetValue(name, fallback)) ?? fallback;
        }

        public int GetInt(string name, int fallback)
        {
            var value = _key?.GetValue(name, fallback);
            if (value is int intValue)
            {
                return intValue;
            }
            // A value stored as text, such as "42", parses to 42, while "abc" or a missing value
            // gives the fallback.
            return int.TryParse(Convert.ToString(value), out var parsed) ? parsed : fallback;
        }

        public bool HasValue(string name)
        {
            // Passing null as the default lets an absent value be told apart from a stored one.
            return _key?.GetValue(name, null) != null;
        }

        public void SetString(string name, string value)
        {
            _key?.SetValue(name, value ?? string.Empty, RegistryValueKind.String);
        }

        public void SetInt(string name, int value)
        {
            _key?.SetValue(name, value, RegistryValueKind.DWord);
        }

        public void Delete(string name)
        {
            try
            {
                // Passing false stops a missing value from throwing, and any other error is
                // swallowed.
                _key?.DeleteValue(name, false);
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            _key?.Dispose();
        }
    }
}
