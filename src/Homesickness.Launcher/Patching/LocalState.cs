/*
 * Caches which game files were already hashed and found to match, persisting them with a version
 * string and serial in state.json under the given directory. The constructor loads that file if it
 * exists, and any failure while reading empties the cache so files get hashed again. IsVerified
 * trusts a cached entry only while size, UTC write time and hash all still agree. Remember records
 * a file after it has been checked, and Save writes everything through a temporary file. One lock
 * guards the entries and a second serializes the writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Homesickness.Launcher.Patching
{
    // Подтверждённые по SHA-256 файлы помнятся по (размер, mtime ticks):
    // внешняя правка файла сбрасывает отметку.
    internal sealed class LocalState
    {
        /// <summary>
        /// Mtime holds LastWriteTimeUtc in ticks, so any change to the write time invalidates the
        /// entry.
        /// </summary>
        private sealed class Entry
        {
            public long Size;
            public long Mtime;
            public string Sha256;
        }

        private readonly string _file;
        /// <summary>
        /// Keys compare case-insensitively, so "Data/a.res" and "data/A.res" share one entry.
        /// </summary>
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        private readonly object _gate = new object();

        public LocalState(string stateDir)
        {
            _file = Path.Combine(stateDir, "state.json");
            try
            {
                if (!File.Exists(_file))
                    return;
                var root = Json.ParseObject(File.ReadAllText(_file, Encoding.UTF8));
                Version = Json.Str(root, "version");
                // A missing serial reads as 0.
                Serial = Json.Long(root, "serial", 0);
                var files = Json.Obj(root, "files");
                if (files == null)
                    return;
                foreach (KeyValuePair<string, object> kv in files)
                {
                    // Values that are not JSON objects are skipped without error.
                    if (kv.Value is Dictionary<string, object> f)
                        _entries[kv.Key] = new Entry
                        {
                            Size = Json.Long(f, "size", 0),
                            Mtime = Json.Long(f, "mtime", 0),
                            Sha256 = Json.Str(f, "sha256")
                        };
                }
            }
            catch (Exception ex)
            {
                Log.Error("state.json повреждён — файлы будут проверены заново", ex);
                // Only the entries are discarded, so Version or Serial keep any value already read
                // before the failure.
                _entries.Clear();
            }
        }

        public string Version { get; set; }
        public long Serial { get; set; }

        /// <summary>
        /// The caller passes the hash it expects. The result is true only when an entry exists and
        /// its size, write ticks and hash (case-insensitive) all match. An external edit changes
        /// the size or time and forces a rehash.
        /// </summary>
        public bool IsVerified(string path, FileInfo info, string sha256)
        {
            lock (_gate)
                return _entries.TryGetValue(path, out Entry e) && e.Size == info.Length
                    && e.Mtime == info.LastWriteTimeUtc.Ticks
                    && string.Equals(e.Sha256, sha256, StringComparison.OrdinalIgnoreCase);
        }

        public void Remember(string path, FileInfo info, string sha256)
        {
            // FileInfo keeps the attributes it read earlier. Refresh reloads them from disk so the
            // stored size and time reflect the file as written, and the next IsVerified can match.
            info.Refresh();
            lock (_gate)
                _entries[path] = new Entry { Size = info.Length, Mtime = info.LastWriteTimeUtc.Ticks, Sha256 = sha256 };
        }

        public List<string> KnownPaths()
        {
            // Returns a copy, so callers can iterate while Remember or Forget change the
            // dictionary.
            lock (_gate)
                return _entries.Keys.ToList();
        }

        public void Forget(string path) { lock (_gate) _entries.Remove(path); }

        private readonly object _saveGate = new object();

        public void Save()
        {
            Dictionary<string, object> files;
            // Only the snapshot is taken under _gate, and serialization and disk writing happen
            // outside it.
            lock (_gate)
                files = _entries.ToDictionary(p => p.Key, p => (object)new Dictionary<string, object>
                {
                    ["size"] = p.Value.Size, ["mtime"] = p.Value.Mtime, ["sha256"] = p.Value.Sha256
                });
            string text = Json.Stringify(new Dictionary<string, object>
            {
                ["version"] = Version,
                ["serial"] = Serial,
                ["files"] = files
            });
            try
            {
                // Замок: Save может вызываться параллельно —
                // без него оба вызова пишут в один .tmp.
                lock (_saveGate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_file));
                    string tmp = _file + ".tmp";
                    File.WriteAllText(tmp, text, new UTF8Encoding(false));
                    // File.Replace needs an existing destination, so the first save moves the
                    // temporary file into place instead.
                    if (File.Exists(_file))
                        File.Replace(tmp, _file, null);
                    else
                        File.Move(tmp, _file);
                }
            }
            catch (Exception ex)
            {
                // A failed save is only logged, and the entries stay in memory.
                Log.Error("Не удалось сохранить state.json", ex);
            }
        }
    }
}
