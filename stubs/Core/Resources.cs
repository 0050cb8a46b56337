// Stand-in for Unity: Resources.Load from <AppContext.BaseDirectory>/Resources, plus assets the host registers in code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.UIElements;

namespace UnityEngine
{
    public static class Resources
    {
        // Which files make which asset type.
        static readonly (Type type, string[] extensions, Func<string, Object> load)[] Kinds =
        {
            (typeof(StyleSheet), new[] { ".uss" }, file => StyleSheet.FromFile(file)),
            (typeof(ThemeStyleSheet), new[] { ".tss" }, file => StyleSheet.FromFile(file)),
            (typeof(VisualTreeAsset), new[] { ".uxml" }, file => VisualTreeAsset.FromFile(file)),
            (typeof(Texture2D), new[] { ".png", ".jpg", ".jpeg" }, LoadTexture),
            (typeof(TextAsset), new[] { ".txt", ".json", ".bytes" }, file => new TextAsset(File.ReadAllBytes(file))),
        };

        static readonly Dictionary<string, Object> Registered = new Dictionary<string, Object>();
        static readonly Dictionary<(string, Type), Object> Loaded = new Dictionary<(string, Type), Object>();

        // For assets that have no file form here (ScriptableObjects and the like).
        public static void Register(string path, Object asset)
        {
            Registered[path] = asset;
        }

        // Null when nothing of that type is at the path; the same instance on later loads.
        public static T Load<T>(string path) where T : Object
        {
            if (Registered.TryGetValue(path, out var registered) && registered is T asset && asset)
            {
                return asset;
            }
            if (Loaded.TryGetValue((path, typeof(T)), out var cached) && cached)
            {
                return (T)cached;
            }
            string basePath = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            // Only the extensions listed in Kinds are looked for. A TextAsset saved as .xml, .csv
            // or .html gives null here, while Unity imports those files as TextAssets.
            foreach (var kind in Kinds.Where(k => typeof(T).IsAssignableFrom(k.type)))
            {
                string file = kind.extensions.Select(e => basePath + e).FirstOrDefault(File.Exists);
                if (file != null)
                {
                    var loaded = kind.load(file);
                    if (loaded != null)
                    {
                        loaded.name = Path.GetFileName(path);
                        Loaded[(path, typeof(T))] = loaded;
                    }
                    return loaded as T;
                }
            }
            return null;
        }

        static Object LoadTexture(string file)
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            return texture.LoadImage(File.ReadAllBytes(file), false) ? texture : null;
        }

        internal static void Clear()
        {
            Registered.Clear();
            Loaded.Clear();
        }
    }
}
