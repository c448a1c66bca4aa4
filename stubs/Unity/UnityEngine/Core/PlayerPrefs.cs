// Stand-in for UnityEngine.PlayerPrefs: ints and strings kept in a JSON file (prefs.json) between runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        /// <summary>
        /// Every call takes this lock, so prefs can be used from any thread here, whereas Unity's
        /// PlayerPrefs throws when called off the main thread.
        /// </summary>
        static readonly object gate = new object();
        static string folder;
        static Dictionary<string, object> values;
        static bool changed;

        // Stand-in only. Default: $BLOCKRACERS_PREFS, else $XDG_DATA_HOME/BlockRacers, else ~/.local/share/BlockRacers.
        // Setting it reads the prefs kept there.
        public static string Folder
        {
            get
            {
                lock (gate) return folder ??= DefaultFolder();
            }
            set
            {
                lock (gate)
                {
                    folder = value;
                    values = null;
                    changed = false;
                }
            }
        }

        static string File => Path.Combine(Folder, "prefs.json");

        public static int GetInt(string key, int defaultValue = 0)
        {
            lock (gate) return Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        }

        public static void SetInt(string key, int value) => Set(key, value);

        public static string GetString(string key, string defaultValue = "")
        {
            lock (gate) return Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        }

        public static void SetString(string key, string value) => Set(key, value ?? "");

        public static bool HasKey(string key)
        {
            lock (gate) return Values.ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            lock (gate) changed |= Values.Remove(key);
        }

        // Writes the file if anything changed since it was read or written.
        public static void Save()
        {
            lock (gate)
            {
                if (!changed) return;
                var keys = new List<string>(Values.Keys);
                keys.Sort(StringComparer.Ordinal);
                Directory.CreateDirectory(Folder);
                string temp = File + "." + Environment.ProcessId + ".tmp";
                using (var stream = new FileStream(temp, FileMode.Create))
                using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
                {
                    writer.WriteStartObject();
                    foreach (string key in keys)
                    {
                        if (values[key] is int i) writer.WriteNumber(key, i);
                        else writer.WriteString(key, (string)values[key]);
                    }
                    writer.WriteEndObject();
                }
                System.IO.File.Move(temp, File, true);
                changed = false;
            }
        }

        static void Set(string key, object value)
        {
            lock (gate)
            {
                Values[key] = value;
                changed = true;
            }
        }

        static Dictionary<string, object> Values => values ??= Load();

        static Dictionary<string, object> Load()
        {
            var loaded = new Dictionary<string, object>();
            if (!System.IO.File.Exists(File)) return loaded;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(System.IO.File.ReadAllText(File));
                foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                {
                    if (p.Value.ValueKind == JsonValueKind.String) loaded[p.Name] = p.Value.GetString();
                    else if (p.Value.ValueKind == JsonValueKind.Number && p.Value.TryGetInt32(out int i)) loaded[p.Name] = i;
                }
            }
            catch (Exception e) when (e is IOException || e is JsonException || e is InvalidOperationException)
            {
                Debug.LogWarning("Couldn't read the player prefs in " + File + ": " + e.Message);
            }
            return loaded;
        }

        static string DefaultFolder()
        {
            string own = Environment.GetEnvironmentVariable("BLOCKRACERS_PREFS");
            if (!string.IsNullOrEmpty(own)) return own;
            string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrEmpty(data))
                data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            return Path.Combine(data, "BlockRacers");
        }
    }
}
