// Stands in for Xam.Plugins.Settings (Plugin.Settings): the app's key-value settings, kept in a JSON
// file at $FENTEVEX_SETTINGS, else <LocalApplicationData>/fenteVex/settings.json, written on every
// change.
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Plugin.Settings
{
    /// <summary>
    /// Keeps settings as one JSON object in a file rather than in Android shared preferences as the
    /// plugin does; every read loads and parses the whole file, and every change loads it, edits
    /// one key and writes it all back under one lock.
    /// </summary>
    public interface ISettings
    {
        string GetValueOrDefault(string key, string defaultValue);

        long GetValueOrDefault(string key, long defaultValue);

        void AddOrUpdateValue(string key, string value);

        void AddOrUpdateValue(string key, long value);

        void AddOrUpdateValue(string key, bool value);

        bool Contains(string key);

        void Remove(string key);
    }

    public static class CrossSettings
    {
        public static ISettings Current { get; } = new FileSettings();
    }

    /// <summary>
    /// Reads the file on every call, so a change of FENTEVEX_SETTINGS takes effect at once.
    /// </summary>
    internal class FileSettings : ISettings
    {
        private static readonly object fileLock = new object();

        public string GetValueOrDefault(string key, string defaultValue) => Get(key, defaultValue);

        public long GetValueOrDefault(string key, long defaultValue) => Get(key, defaultValue);

        public void AddOrUpdateValue(string key, string value) => Set(key, value);

        public void AddOrUpdateValue(string key, long value) => Set(key, value);

        public void AddOrUpdateValue(string key, bool value) => Set(key, value);

        public bool Contains(string key)
        {
            lock (fileLock)
                return Load().ContainsKey(key);
        }

        public void Remove(string key)
        {
            lock (fileLock)
            {
                JObject values = Load();
                if (values.Remove(key))
                    Save(values);
            }
        }

        private static T Get<T>(string key, T defaultValue)
        {
            lock (fileLock)
            {
                JToken value = Load()[key];
                return value == null ? defaultValue : value.ToObject<T>();
            }
        }

        private static void Set(string key, JToken value)
        {
            lock (fileLock)
            {
                JObject values = Load();
                values[key] = value;
                Save(values);
            }
        }

        private static string FilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("FENTEVEX_SETTINGS");
                if (!string.IsNullOrEmpty(path))
                    return path;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "fenteVex", "settings.json");
            }
        }

        private static JObject Load()
        {
            // A missing file reads as empty settings, so every key gives its default.
            if (!File.Exists(FilePath))
                return new JObject();
            var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
            return JsonConvert.DeserializeObject<JObject>(File.ReadAllText(FilePath), settings) ?? new JObject();
        }

        private static void Save(JObject values)
        {
            string path = FilePath;
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(directory);
            File.WriteAllText(path, values.ToString());
        }
    }
}
