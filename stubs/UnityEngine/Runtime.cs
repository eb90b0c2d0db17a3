// Stand-in for the Unity engine (not rebuilt here): Resources, PlayerPrefs, Debug, Time, Input, Application
// and the attributes. Resources read TextAssets from the host's folder and give prefabs from the host's
// builders; art is a blank placeholder named after its path. PlayerPrefs are kept in the host's file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine {
    /// <summary>
    /// Imitates Unity's runtime statics on top of EngineHost. Resources caches each (path, type)
    /// load, builds prefabs from the host's registered builders and reads text files from the
    /// host's folder. PlayerPrefs read a JSON file on first use and rewrite it on every change.
    /// Debug lines go both to the host's log list and to the console.
    /// </summary>
    public static class Resources {
        internal static Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object>();

        public static T Load<T>(string path) where T : Object {
            return (T)Load(path, typeof(T));
        }

        public static Object Load(string path, Type type) {
            if (cache.TryGetValue((path, type), out Object cached) && cached) {
                return cached;
            }
            Object asset = LoadAsset(path, type);
            cache[(path, type)] = asset;
            return asset;
        }

        private static Object LoadAsset(string path, Type type) {
            string name = path.Split('/').Last();
            if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type)) {
                if (!EngineHost.prefabBuilders.TryGetValue(path, out Func<GameObject> builder)) {
                    // 登録のないエフェクトのプレハブは空の置き換え
                    builder = () => {
                        var go = new GameObject(name);
                        if (type != typeof(GameObject)) {
                            go.AddComponent(type);
                        }
                        return go;
                    };
                }
                GameObject template = EngineHost.LoadPrefab(builder);
                return type == typeof(GameObject) ? template : template.GetComponent(type);
            }
            if (type == typeof(TextAsset)) {
                string folder = EngineHost.ResourcesFolder;
                string dir = Path.Combine(folder ?? "", Path.GetDirectoryName(path) ?? "");
                string file = Directory.Exists(dir) ? Directory.GetFiles(dir, name + ".*").FirstOrDefault() : null;
                return file == null ? null : new TextAsset(File.ReadAllText(file)) { name = name };
            }
            // Any other type gives a blank object named after the path, even when no asset exists,
            // where Unity's Resources.Load returns null.
            var placeholder = (Object)Activator.CreateInstance(type, true);
            placeholder.name = name;
            return placeholder;
        }
    }

    public class TextAsset : Object {
        public string text { get; }

        public TextAsset(string text) {
            this.text = text;
        }
    }

    public static class PlayerPrefs {
        private static Dictionary<string, string> values;

        internal static void Reset() {
            values = null;
        }

        private static Dictionary<string, string> Values {
            get {
                if (values == null) {
                    string file = EngineHost.PlayerPrefsFile;
                    values = file != null && File.Exists(file)
                        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))
                        : new Dictionary<string, string>();
                }
                return values;
            }
        }

        private static void Write() {
            if (EngineHost.PlayerPrefsFile != null) {
                File.WriteAllText(EngineHost.PlayerPrefsFile, JsonSerializer.Serialize(values));
            }
        }

        public static bool HasKey(string key) {
            return Values.ContainsKey(key);
        }

        public static string GetString(string key, string defaultValue = "") {
            return Values.TryGetValue(key, out string value) ? value : defaultValue;
        }

        public static void SetString(string key, string value) {
            Values[key] = value;
            Write();
        }

        public static void DeleteAll() {
            Values.Clear();
            Write();
        }
    }

    public static class Debug {
        private static void Write(string line) {
            EngineHost.Logs.Add(line);
            Console.WriteLine(line);
        }

        public static void Log(object message) {
            Write(message?.ToString());
        }

        public static void LogFormat(string format, params object[] args) {
            Write(string.Format(format, args));
        }

        public static void LogWarning(object message) {
            Write("[Warning] " + message);
        }

        public static void LogError(object message) {
            Write("[Error] " + message);
        }

        public static void LogErrorFormat(string format, params object[] args) {
            Write("[Error] " + string.Format(format, args));
        }

        public static void LogException(Exception exception) {
            Write("[Exception] " + exception);
        }
    }

    public static class Time {
        public static float time {
            get { return (float)EngineHost.time; }
        }

        public static float deltaTime {
            get { return EngineHost.FrameMs / 1000f; }
        }
    }

    public static class AudioSettings {
        public static double dspTime {
            get { return EngineHost.time; }
        }
    }

    public static class Input {
        public static bool GetKeyDown(string name) {
            return EngineHost.keysDown.Contains(name);
        }
    }

    public static class Application {
        public static string identifier {
            get { return EngineHost.identifier; }
        }

        public static void OpenURL(string url) {
            // Only logs the URL, where Unity opens it.
            Debug.Log("Application.OpenURL " + url);
        }

        public static void Quit() {
            Debug.Log("Application.Quit");
            EngineHost.quitRequested = true;
        }
    }

    public enum RuntimeInitializeLoadType {
        AfterSceneLoad,
        BeforeSceneLoad,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute {
        public RuntimeInitializeLoadType loadType { get; }

        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) {
            this.loadType = loadType;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute {
    }
}

namespace UnityEngine.Assertions {
    // AudioManager の using だけが参照する
    public static class Assert {
    }
}
