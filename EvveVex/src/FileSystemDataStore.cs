using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace EvveVex {
    /// <summary>
    /// An <see cref="IDataStore"/> keeping each value as JSON in a file <c>&lt;namespace&gt;.&lt;key&gt;.json</c> under a folder. Thread-safe.
    /// </summary>
    public class FileSystemDataStore : IDataStore {

        /// <summary>
        /// [Serializable] types are stored by their fields, so a [NonSerialized] field stays out of the store.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings {
            ContractResolver = new DefaultContractResolver { IgnoreSerializableAttribute = false }
        };

        private readonly object _sync = new object();

        /// <summary>
        /// Creates a store named <paramref name="name"/> keeping its files under <paramref name="path"/>.
        /// </summary>
        public FileSystemDataStore(string name, string path) {
            RootPath = path ?? throw new ArgumentNullException(nameof(path));
        }

        /// <summary>
        /// Gets the folder holding the store's files.
        /// </summary>
        protected string RootPath { get; }

        /// <summary>
        /// Gets the path of the flat file for a value.
        /// </summary>
        private string GetFlatFilePath(string @namespace, string key) {
            return Path.Combine(RootPath, Uri.EscapeDataString(@namespace) + "." + Uri.EscapeDataString(key) + ".json");
        }

        /// <summary>
        /// Reads the JSON of a value, or <see langword="null"/> when there is none. Called under the store's lock.
        /// </summary>
        protected virtual string Read(string @namespace, string key) {
            var file = GetFlatFilePath(@namespace, key);
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        /// <summary>
        /// Writes the JSON of a value, or deletes the value when <paramref name="json"/> is <see langword="null"/>. Called under the store's lock.
        /// </summary>
        protected virtual void Write(string @namespace, string key, string json) {
            WriteFile(GetFlatFilePath(@namespace, key), json);
        }

        /// <summary>
        /// Writes <paramref name="json"/> to <paramref name="file"/>, or deletes the file when it is <see langword="null"/>.
        /// </summary>
        protected static void WriteFile(string file, string json) {
            if (json == null) {
                if (File.Exists(file)) {
                    File.Delete(file);
                }
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, json);
        }

        /// <inheritdoc />
        public T GetValue<T>(string @namespace, string key) {
            lock (_sync) {
                var json = Read(@namespace, key);
                return json == null ? default(T) : JsonConvert.DeserializeObject<T>(json, Settings);
            }
        }

        /// <inheritdoc />
        public void SetValue<T>(string @namespace, string key, T value) {
            lock (_sync) {
                Write(@namespace, key, JsonConvert.SerializeObject(value, Formatting.Indented, Settings));
            }
        }

        /// <inheritdoc />
        public void RemoveValue(string @namespace, string key) {
            lock (_sync) {
                Write(@namespace, key, null);
            }
        }

        /// <inheritdoc />
        public void Dispose() {
        }
    }
}
