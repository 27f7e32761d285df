// Stand-in for the Unity engine's services (namespace UnityEngine): not the real thing. It holds
// only the members that src/ calls. The phone (network, platform, touch screen, keys, movie player,
// Android bridge) is set by the start or a test, or prints what it would do.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace UnityEngine {
    public struct Vector2 {
        public float x, y;

        public Vector2(float x, float y) {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3 {
        public float x, y, z;

        public Vector3(float x, float y, float z) {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Quaternion {
    }

    public struct Color {
        public float r, g, b, a;

        public static Color white { get { return new Color { r = 1f, g = 1f, b = 1f, a = 1f }; } }
    }

    public class Animator : Component {
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();

        public void SetBool(string name, bool value) {
            bools[name] = value;
        }

        public bool GetBool(string name) {
            return bools.TryGetValue(name, out bool value) && value;
        }
    }

    public static class Debug {
        public static void Log(object message) {
            Console.WriteLine(message);
        }
    }

    public static class Screen {
        public static int sleepTimeout;
        public static bool fullScreen;
    }

    public static class SleepTimeout {
        public const int NeverSleep = -1;
    }

    /// <summary>
    /// Kept in a file under Application.persistentDataPath, read back from there when that path
    /// changes, so the values outlive a run.
    /// </summary>
    public static class PlayerPrefs {
        private static Dictionary<string, string> values;
        private static string loadedFrom;

        private static string FilePath { get { return Path.Combine(Application.persistentDataPath, "playerprefs.json"); } }

        private static Dictionary<string, string> Values {
            get {
                if (loadedFrom != Application.persistentDataPath) {
                    loadedFrom = Application.persistentDataPath;
                    values = File.Exists(FilePath)
                        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
                        : new Dictionary<string, string>();
                }
                return values;
            }
        }

        /// <summary>
        /// "" for a key never set, as in Unity.
        /// </summary>
        public static string GetString(string key) {
            return Values.TryGetValue(key, out string value) ? value : "";
        }

        public static void SetString(string key, string value) {
            Values[key] = value;
        }

        public static void Save() {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
        }
    }

    public enum NetworkReachability {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaLocalAreaNetwork
    }

    public enum RuntimePlatform {
        LinuxPlayer,
        Android
    }

    public static class Application {
        public static string persistentDataPath;
        public static NetworkReachability internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        public static RuntimePlatform platform = RuntimePlatform.LinuxPlayer;
        /// <summary>
        /// Stand-in only: set by Quit(); the start stops when it is set.
        /// </summary>
        public static bool isQuitting;

        public static void Quit() {
            isQuitting = true;
        }
    }

    /// <summary>
    /// Finishes its request in the constructor: http:// through System.Net.Http, file:// from disk.
    /// error is null on success, else the HTTP status or the exception's message.
    /// </summary>
    public class WWW {
        private static readonly HttpClient client = new HttpClient();

        public WWW(string url) {
            try {
                if (url.StartsWith("file://")) {
                    bytes = File.ReadAllBytes(new Uri(url).LocalPath);
                } else {
                    HttpResponseMessage response = client.GetAsync(url).GetAwaiter().GetResult();
                    if (response.IsSuccessStatusCode) {
                        bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                    } else {
                        error = (int)response.StatusCode + " " + response.ReasonPhrase;
                    }
                }
            } catch (Exception e) {
                error = e.Message;
            }
        }

        public string error { get; }
        public byte[] bytes { get; }
        public string text { get { return bytes == null ? null : Encoding.UTF8.GetString(bytes); } }
    }

    public static class JsonUtility {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

        public static T FromJson<T>(string json) {
            return JsonSerializer.Deserialize<T>(json, options);
        }
    }

    public enum TouchPhase {
        Began
    }

    public struct Touch {
        public TouchPhase phase;
        public Vector2 position;
    }

    public enum KeyCode {
        Escape
    }

    /// <summary>
    /// The touch screen and keys: set by the start or a test, and cleared after each frame.
    /// </summary>
    public static class Input {
        public static Touch[] touches = new Touch[0];
        public static readonly HashSet<KeyCode> keysUp = new HashSet<KeyCode>();

        public static bool GetKeyUp(KeyCode key) {
            return keysUp.Contains(key);
        }
    }

    public struct Ray {
    }

    public struct RaycastHit {
        public Transform transform;
    }

    public class Camera : Component {
        public static Camera main { get { return FindObjectOfType<Camera>(); } }

        public Ray ScreenPointToRay(Vector2 position) {
            return new Ray();
        }
    }

    public class Collider : Component {
    }

    public static class Physics {
        /// <summary>
        /// There is no geometry here: the ray hits the first object active in hierarchy that
        /// carries a Collider.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hit) {
            Collider collider = Object.FindObjectOfType<Collider>();
            hit = new RaycastHit { transform = collider ? collider.transform : null };
            return collider;
        }
    }

    public class Texture : Object {
    }

    public static class Resources {
        /// <summary>
        /// A Texture named name when name.png is in the Resources folder beside the program, else
        /// null.
        /// </summary>
        public static T Load<T>(string name) where T : Object {
            if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "Resources", name + ".png"))) {
                return null;
            }
            return (T)(Object)new Texture { name = name };
        }
    }

    public enum FullScreenMovieControlMode {
        CancelOnInput
    }

    public enum FullScreenMovieScalingMode {
        AspectFit
    }

    public static class Handheld {
        /// <summary>
        /// The phone's movie player: prints the file it plays from the StreamingAssets folder
        /// beside the program, or that the file is missing.
        /// </summary>
        public static void PlayFullScreenMovie(string path, Color bgColor, FullScreenMovieControlMode controlMode,
                                               FullScreenMovieScalingMode scalingMode) {
            string file = Path.Combine(AppContext.BaseDirectory, "StreamingAssets", path);
            Console.WriteLine((File.Exists(file) ? "play movie " : "movie missing: ") + file);
        }
    }

    /// <summary>
    /// Android's bridge: Call prints the call and gives default(T).
    /// </summary>
    public class AndroidJavaObject {
        protected readonly string javaName;

        public AndroidJavaObject(string javaName) {
            this.javaName = javaName;
        }

        public T Call<T>(string methodName, params object[] args) {
            Console.WriteLine("android: " + javaName + "." + methodName + "(" + string.Join(", ", args) + ")");
            return default(T);
        }
    }

    public class AndroidJavaClass : AndroidJavaObject {
        public AndroidJavaClass(string className) : base(className) {
        }

        public T GetStatic<T>(string fieldName) {
            return (T)(object)new AndroidJavaObject(javaName + "." + fieldName);
        }
    }
}
