using System;

namespace EvveVex {
    /// <summary>
    /// Stores values by namespace and key.
    /// </summary>
    public interface IDataStore : IDisposable {

        /// <summary>
        /// Gets the value stored under <paramref name="namespace"/> and <paramref name="key"/>, or the default value when there is none.
        /// </summary>
        T GetValue<T>(string @namespace, string key);

        /// <summary>
        /// Stores <paramref name="value"/> under <paramref name="namespace"/> and <paramref name="key"/>.
        /// </summary>
        void SetValue<T>(string @namespace, string key, T value);

        /// <summary>
        /// Removes the value stored under <paramref name="namespace"/> and <paramref name="key"/>.
        /// </summary>
        void RemoveValue(string @namespace, string key);
    }
}
