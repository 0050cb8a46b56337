// Stand-in for Unity: Application, Screen, Debug and PlayerPrefs (kept in PlayerPrefs.json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13,
        LinuxEditor = 16,
    }

    public static class Application
    {
        static string _persistentDataPath;

        // The stand-in is a running player for as long as the process lives.
        public static bool isPlaying => true;

        /// <summary>
        /// Reports only player values, never an editor one, and treats any system other than
        /// Windows or macOS as Linux; Unity reports the editor platform when running in the editor.
        /// </summary>
        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer
            : RuntimePlatform.LinuxPlayer;

        // Set by the host (example argument or tests); otherwise WFW_PERSISTENT_DATA_PATH, otherwise
        // a folder under the temp directory. The folder is created when read.
        public static string persistentDataPath
        {
            get
            {
                string path = _persistentDataPath
                    ?? Environment.GetEnvironmentVariable("WFW_PERSISTENT_DATA_PATH")
                    ?? Path.Combine(Path.GetTempPath(), "UnityStandIn", "PersistentData");
                Directory.CreateDirectory(path);
                return path;
            }
            set => _persistentDataPath = value;
        }

        // No browser here: the request is printed.
        public static void OpenURL(string url)
        {
            Console.WriteLine("[OpenURL] " + url);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Writable here, with fixed defaults, unlike Unity, where Screen.width and Screen.height
        /// are read-only and give the current window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, object> _values;
        static string _file;

        // Loaded on first use from <persistentDataPath>/PlayerPrefs.json, and again after the folder changes.
        static Dictionary<string, object> Values
        {
            get
            {
                string file = Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
                if (_values == null || file != _file)
                {
                    _file = file;
                    _values = new Dictionary<string, object>();
                    if (File.Exists(file))
                    {
                        var root = JsonNode.Parse(File.ReadAllText(file));
                        foreach (var pair in root["ints"].AsObject())
                        {
                            _values[pair.Key] = pair.Value.GetValue<int>();
                        }
                        foreach (var pair in root["floats"].AsObject())
                        {
                            _values[pair.Key] = pair.Value.GetValue<float>();
                        }
                        foreach (var pair in root["strings"].AsObject())
                        {
                            _values[pair.Key] = pair.Value.GetValue<string>();
                        }
                    }
                }
                return _values;
            }
        }

        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value;
        public static void SetFloat(string key, float value) => Values[key] = value;
        public static void SetString(string key, string value) => Values[key] = value;

        public static void Save()
        {
            var root = new JsonObject { ["ints"] = new JsonObject(), ["floats"] = new JsonObject(), ["strings"] = new JsonObject() };
            foreach (var pair in Values)
            {
                switch (pair.Value)
                {
                    case int i: root["ints"][pair.Key] = i; break;
                    case float f: root["floats"][pair.Key] = f; break;
                    default: root["strings"][pair.Key] = (string)pair.Value; break;
                }
            }
            // Only this call writes the file; unlike Unity, changes are not saved when the
            // application quits.
            File.WriteAllText(_file, root.ToJsonString());
        }

        // Drops what is held in memory (unsaved changes too); the file is read again on next use.
        internal static void Forget()
        {
            _values = null;
        }
    }
}
