using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Newtonsoft.Json;

namespace EvveVex.ApplicationHost {

  /// <summary>
  /// Application-wide settings.
  /// </summary>
  internal static class ApplicationSettings {

    /// <summary>
    /// Local storage for settings (i.e. overriding app.config).
    /// </summary>
    private static readonly Dictionary<string, string> Settings = new Dictionary<string, string>();

    /// <summary>
    /// Adds/replaces one or more settings to the host configuration.
    /// </summary>
    /// <param name="settings">
    /// The setting name/value pairs. Setting values must not be <see langword="null"/>.
    /// Specify <see cref="string.Empty"/> for settings that should be cleared.
    /// </param>
    internal static void Add(IDictionary<string, string> settings) {
      // A null dictionary is ignored. A null value is stored as empty, so the setting still
      // overrides app.config rather than falling through to it.
      if (settings == null) {
        return;
      }

      foreach (var entry in settings) {
        // Later entries replace earlier ones with the same key; keys compare case-sensitively
        // here.
        Settings[entry.Key] = entry.Value ?? string.Empty;
      }
    }

    /// <summary>
    /// Adds/replaces a setting to the host configuration.
    /// </summary>
    /// <param name="key">
    /// The setting name.
    /// </param>
    /// <param name="value">
    /// The setting value. Specify <see cref="string.Empty"/> for settings that should be cleared.
    /// </param>
    internal static void Add(string key, string value) {
      if (key == null) {
        return;
      }
      Settings[key] = value ?? string.Empty;
    }

    /// <summary>
    /// Adds settings to the settings collection using the specified <see cref="JsonReader"/>.
    /// The reader should point to a JSON object string that represents
    /// a dictionary of setting name/value pairs.
    /// </summary>
    /// <param name="reader">
    /// The reader.
    /// </param>
    internal static void Add(JsonTextReader reader) {
      if (reader is null) {
        return;
      }
      // A JSON null deserializes to null, which the dictionary overload then ignores.
      Add(new JsonSerializer().Deserialize<IDictionary<string, string>>(reader));
    }

    /// <summary>
    /// Removes a setting from the host configuration.
    /// </summary>
    /// <param name="key">
    /// The setting name.
    /// </param>
    internal static void Remove(string key) {
      if (key == null) {
        return;
      }
      Settings.Remove(key);
    }

    /// <summary>
    /// Clears all additional settings from the host configuration.
    /// </summary>
    internal static void Clear() {
      Settings.Clear();
    }

    /// <summary>
    /// Gets the names of all settings.
    /// </summary>
    internal static IEnumerable<string> Keys {
      // Names from app.config and overrides are merged; Distinct uses default case-sensitive
      // comparison even though the sort ignores case.
      get { return ConfigurationManager.AppSettings.AllKeys.Concat(Settings.Keys).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).Distinct().ToArray(); }
    }

    /// <summary>
    /// Looks up a setting.
    /// </summary>
    /// <param name="key">
    /// The setting name.
    /// </param>
    /// <returns>
    /// The setting value, or <see langword="null"/> if the setting does not exist.
    /// </returns>
    internal static string Get(string key) {
      if (key == null) {
        // A null key yields empty, whereas an unknown key yields null from app.config.
        return string.Empty;
      }
      // Local overrides take priority over app.config, including empty values stored to clear a
      // setting.
      if (Settings.TryGetValue(key, out var result)) {
        return result;
      }
      return ConfigurationManager.AppSettings[key];
    }

  }

}
