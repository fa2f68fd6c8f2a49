// Stand-in for Unity's Time, Application, Debug, PlayerPrefs, Screen, Display, Cursor and legacy Input: the clock
// the engine host advances, log lines on standard output, player preferences kept in one JSON file, and key presses
// read from the Input System stand-in's keyboard.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class Time
    {
        internal static float s_Time;
        internal static float s_UnscaledTime;
        internal static double s_UnscaledTimeDouble;
        internal static float s_DeltaTime;
        internal static float s_UnscaledDeltaTime;
        internal static float s_SmoothDeltaTime;
        internal static int s_FrameCount;
        internal static float s_TimeScale = 1f;

        public static float time => s_Time;
        public static float unscaledTime => s_UnscaledTime;
        public static double unscaledTimeAsDouble => s_UnscaledTimeDouble;
        public static float deltaTime => s_DeltaTime;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        public static float smoothDeltaTime => s_SmoothDeltaTime;
        public static int frameCount => s_FrameCount;

        // The host's clock: simulated seconds since Engine.Reset (the player advances it with real time).
        public static float realtimeSinceStartup => (float)s_UnscaledTimeDouble;

        public static float timeScale
        {
            get => s_TimeScale;
            set => s_TimeScale = value < 0f ? 0f : value;
        }

        internal static void ResetClock()
        {
            s_Time = 0f;
            s_UnscaledTime = 0f;
            s_UnscaledTimeDouble = 0.0;
            s_DeltaTime = 0f;
            s_UnscaledDeltaTime = 0f;
            s_SmoothDeltaTime = 0f;
            s_FrameCount = 0;
            s_TimeScale = 1f;
        }

        internal static void Advance(float seconds)
        {
            if (seconds < 0f) seconds = 0f;
            s_FrameCount++;
            s_UnscaledDeltaTime = seconds;
            s_UnscaledTimeDouble += seconds;
            s_UnscaledTime = (float)s_UnscaledTimeDouble;
            // deltaTime is not capped here, unlike Unity, which limits it to Time.maximumDeltaTime
            // (a third of a second by default).
            s_DeltaTime = seconds * s_TimeScale;
            s_Time += s_DeltaTime;
            s_SmoothDeltaTime = s_SmoothDeltaTime == 0f ? s_DeltaTime : s_SmoothDeltaTime + (s_DeltaTime - s_SmoothDeltaTime) * 0.2f;
        }
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    public enum NetworkReachability
    {
        NotReachable = 0,
        ReachableViaCarrierDataNetwork = 1,
        ReachableViaLocalAreaNetwork = 2,
    }

    public class UnityException : Exception
    {
        public UnityException()
        {
        }

        public UnityException(string message) : base(message)
        {
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        internal static string s_PersistentDataPath;

        public static event LogCallback logMessageReceivedThreaded;

        public static event Action quitting;

        public static bool isPlaying => true;

        public static bool isEditor => false;

        public static bool isBatchMode => Array.IndexOf(Engine.CommandLineArgs, "-batchmode") >= 0;

        /// <summary>
        /// Always "1.0" in this stub, unlike Unity, which returns the version set in the project's
        /// player settings.
        /// </summary>
        public static string version => "1.0";

        public static string persistentDataPath
        {
            get
            {
                // The default comes from Engine.DefaultDataPath, not from a per-platform folder
                // built from the company and product names as in Unity.
                if (s_PersistentDataPath == null) s_PersistentDataPath = Engine.DefaultDataPath();
                Directory.CreateDirectory(s_PersistentDataPath);
                return s_PersistentDataPath;
            }
        }

        /// <summary>
        /// Only stored here; frame time comes from the host's Tick step, unlike Unity, which paces
        /// frames to this rate.
        /// </summary>
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>
        /// Settable and fixed by default in this stub, unlike Unity, where it is read-only and
        /// reports the device's actual connection.
        /// </summary>
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;

        // The browser's stand-in: the URL is printed.
        public static void OpenURL(string url) => Console.WriteLine("[OpenURL] " + url);

        /// <summary>
        /// Only sets Engine.QuitRequested for the host to act on, unlike Unity, which ends the
        /// player; the quitting event is raised later, by Engine.Shutdown.
        /// </summary>
        public static void Quit() => Engine.QuitRequested = true;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            LogCallback threaded = logMessageReceivedThreaded;
            if (threaded != null)
            {
                try { threaded(condition, stackTrace, type); } catch (Exception) { }
            }
        }

        internal static void RaiseQuitting()
        {
            Action handler = quitting;
            if (handler == null) return;
            foreach (Action a in handler.GetInvocationList())
            {
                try { a(); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static void ClearHandlers()
        {
            logMessageReceivedThreaded = null;
            quitting = null;
            targetFrameRate = -1;
            internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        }
    }

    public static class Debug
    {
        static readonly object s_Lock = new object();

        /// <summary>
        /// Always false here, unlike Unity, which reports whether the player is a development
        /// build.
        /// </summary>
        public static bool isDebugBuild => false;

        static void Write(string prefix, object message, LogType type, string stackTrace)
        {
            string text = message == null ? "Null" : message.ToString();
            lock (s_Lock) Console.WriteLine(prefix + text);
            Application.RaiseLog(text, stackTrace ?? "", type);
        }

        public static void Log(object message) => Write("[Log] ", message, LogType.Log, null);

        /// <summary>
        /// The context object is dropped in this stub and in the other overloads that take one,
        /// unlike Unity, where it links the message to that object.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);

        public static void LogWarning(object message) => Write("[Warning] ", message, LogType.Warning, null);

        public static void LogWarning(object message, Object context) => LogWarning(message);

        public static void LogError(object message) => Write("[Error] ", message, LogType.Error, null);

        public static void LogError(object message, Object context) => LogError(message);

        public static void LogException(Exception exception)
        {
            Engine.RecordException(exception);
            string text = exception == null ? "Null" : exception.GetType().Name + ": " + exception.Message;
            Write("[Error] ", text, LogType.Exception, exception?.StackTrace);
        }

        public static void LogException(Exception exception, Object context) => LogException(exception);
    }

    // Player preferences: one JSON file (playerprefs.json) under Application.persistentDataPath, written on every change.
    public static class PlayerPrefs
    {
        sealed class Store
        {
            public Dictionary<string, string> strings = new Dictionary<string, string>();
            public Dictionary<string, int> ints = new Dictionary<string, int>();
            public Dictionary<string, float> floats = new Dictionary<string, float>();
        }

        static readonly object s_Lock = new object();
        static Store s_Store;

        static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

        static Store Data
        {
            get
            {
                if (s_Store != null) return s_Store;
                Store store = null;
                try
                {
                    if (File.Exists(FilePath)) store = JsonConvert.DeserializeObject<Store>(File.ReadAllText(FilePath));
                }
                catch (Exception e)
                {
                    Console.WriteLine("[Warning] PlayerPrefs file unreadable, starting empty: " + e.Message);
                }
                s_Store = store ?? new Store();
                s_Store.strings ??= new Dictionary<string, string>();
                s_Store.ints ??= new Dictionary<string, int>();
                s_Store.floats ??= new Dictionary<string, float>();
                return s_Store;
            }
        }

        // Drops the cache so the next access reads the file again (Engine.Reset).
        internal static void Reload()
        {
            lock (s_Lock) s_Store = null;
        }

        static void Write()
        {
            string json = JsonConvert.SerializeObject(s_Store, Formatting.Indented);
            string path = FilePath;
            string temp = path + ".tmp";
            File.WriteAllText(temp, json);
            File.Move(temp, path, true);
        }

        static void RemoveEverywhere(Store s, string key)
        {
            s.strings.Remove(key);
            s.ints.Remove(key);
            s.floats.Remove(key);
        }

        public static void SetString(string key, string value)
        {
            lock (s_Lock)
            {
                Store s = Data;
                RemoveEverywhere(s, key);
                s.strings[key] = value ?? "";
                Write();
            }
        }

        public static string GetString(string key) => GetString(key, "");

        public static string GetString(string key, string defaultValue)
        {
            lock (s_Lock) return Data.strings.TryGetValue(key, out string v) ? v : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            lock (s_Lock)
            {
                Store s = Data;
                RemoveEverywhere(s, key);
                s.ints[key] = value;
                Write();
            }
        }

        public static int GetInt(string key) => GetInt(key, 0);

        public static int GetInt(string key, int defaultValue)
        {
            lock (s_Lock) return Data.ints.TryGetValue(key, out int v) ? v : defaultValue;
        }

        public static void SetFloat(string key, float value)
        {
            lock (s_Lock)
            {
                Store s = Data;
                RemoveEverywhere(s, key);
                s.floats[key] = value;
                Write();
            }
        }

        public static float GetFloat(string key) => GetFloat(key, 0f);

        public static float GetFloat(string key, float defaultValue)
        {
            lock (s_Lock) return Data.floats.TryGetValue(key, out float v) ? v : defaultValue;
        }

        public static bool HasKey(string key)
        {
            lock (s_Lock)
            {
                Store s = Data;
                return s.strings.ContainsKey(key) || s.ints.ContainsKey(key) || s.floats.ContainsKey(key);
            }
        }

        public static void DeleteKey(string key)
        {
            lock (s_Lock)
            {
                RemoveEverywhere(Data, key);
                Write();
            }
        }

        public static void Save()
        {
            lock (s_Lock)
            {
                Data.ToString();
                Write();
            }
        }
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3,
    }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;

        public double value => denominator == 0 ? 0.0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }

        public override string ToString() => width + " x " + height + " @ " + refreshRateRatio.value + "Hz";
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        public static Resolution currentResolution => new Resolution
        {
            width = width,
            height = height,
            refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 },
        };

        /// <summary>
        /// Holds only the current resolution in this stub, unlike Unity, which lists the modes the
        /// monitor supports.
        /// </summary>
        public static Resolution[] resolutions => new[] { currentResolution };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }

    public class Display
    {
        static readonly Display s_Main = new Display();

        public static Display main => s_Main;

        /// <summary>
        /// Mirrors Screen.width here, unlike Unity, where it is the monitor's native width whatever
        /// the window size.
        /// </summary>
        public int systemWidth => Screen.width;

        public int systemHeight => Screen.height;
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
        Confined = 2,
    }

    public static class Cursor
    {
        /// <summary>
        /// Both values are only stored here, unlike Unity, which applies them to the system cursor.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
    }

    // Legacy input: reads the Input System stand-in's keyboard (the same keys the host presses).
    public static class Input
    {
        public static bool GetKeyDown(KeyCode key)
        {
            string name = key == KeyCode.Return ? "Enter" : key.ToString();
            if (!Enum.TryParse(name, out InputSystem.Key mapped)) return false;
            InputSystem.Keyboard keyboard = InputSystem.Keyboard.current;
            return keyboard != null && keyboard[mapped].wasPressedThisFrame;
        }
    }
}
