using System;
using System.Collections.Generic;
using System.IO;

namespace EvveVex {
    /// <summary>
    /// Options of a <see cref="HierarchicalFileSystemDataStore"/>.
    /// </summary>
    public class HierarchicalFileSystemDataStoreOptions {

        /// <summary>
        /// Gets or sets the folder holding the store's files.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether values are cached in memory.
        /// </summary>
        public bool UseInMemoryCache { get; set; }

        /// <summary>
        /// Gets or sets how long a cached value stays cached after it was last used.
        /// </summary>
        public TimeSpan SlidingCacheItemExpiry { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether values missing from the hierarchy are read from the flat files of a <see cref="FileSystemDataStore"/>.
        /// </summary>
        public bool ReadLegacyFlatFiles { get; set; }
    }

    /// <summary>
    /// An <see cref="IDataStore"/> keeping each value as JSON in a file <c>&lt;namespace&gt;/&lt;key&gt;.json</c>, with an optional in-memory cache.
    /// </summary>
    public class HierarchicalFileSystemDataStore : FileSystemDataStore {

        private readonly HierarchicalFileSystemDataStoreOptions _options;
        private readonly Dictionary<string, KeyValuePair<string, DateTime>> _cache = new Dictionary<string, KeyValuePair<string, DateTime>>();

        /// <summary>
        /// Creates a store named <paramref name="name"/> with <paramref name="options"/>.
        /// </summary>
        public HierarchicalFileSystemDataStore(string name, HierarchicalFileSystemDataStoreOptions options) : base(name, options.Path) {
            _options = options;
        }

        private string GetFilePath(string @namespace, string key) {
            return Path.Combine(RootPath, Uri.EscapeDataString(@namespace), Uri.EscapeDataString(key) + ".json");
        }

        /// <inheritdoc />
        protected override string Read(string @namespace, string key) {
            var file = GetFilePath(@namespace, key);
            var now = DateTime.UtcNow;
            if (_options.UseInMemoryCache && _cache.TryGetValue(file, out var item) && now - item.Value <= _options.SlidingCacheItemExpiry) {
                _cache[file] = new KeyValuePair<string, DateTime>(item.Key, now);
                return item.Key;
            }
            var json = File.Exists(file) ? File.ReadAllText(file) : _options.ReadLegacyFlatFiles ? base.Read(@namespace, key) : null;
            if (_options.UseInMemoryCache) {
                _cache[file] = new KeyValuePair<string, DateTime>(json, now);
            }
            return json;
        }

        /// <inheritdoc />
        protected override void Write(string @namespace, string key, string json) {
            var file = GetFilePath(@namespace, key);
            WriteFile(file, json);
            // A legacy file would otherwise come back after a removal.
            if (_options.ReadLegacyFlatFiles) {
                base.Write(@namespace, key, null);
            }
            _cache.Remove(file);
        }
    }
}
