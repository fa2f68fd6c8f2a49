// Stand-in for Unity's player (the host side of the engine): object registry, player loop (Start, Update,
// coroutines, Invoke timers, LateUpdate, camera rendering events, OnGUI, end of frame, deferred Destroy), the main-thread
// SynchronizationContext, RuntimeInitializeOnLoadMethod boot order and shutdown. Tests and player/ drive it.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        // ---- host settings ----
        // The game's command line (Boot sets it; before that, the process's own arguments).
        public static string[] CommandLineArgs { get; private set; } = ProcessArgs();

        static string[] ProcessArgs() => Environment.GetCommandLineArgs().Skip(1).ToArray();

        public static string ScenesFolder { get; set; } = Path.Combine(AppContext.BaseDirectory, "Assets", "Scenes");

        public static string ResourcesFolder { get; set; } = Path.Combine(AppContext.BaseDirectory, "Assets", "Resources");

        static Assembly s_GameAssembly;

        public static Assembly GameAssembly
        {
            get
            {
                if (s_GameAssembly != null) return s_GameAssembly;
                s_GameAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "PitchFire");
                if (s_GameAssembly == null)
                {
                    try { s_GameAssembly = Assembly.Load("PitchFire"); } catch (Exception) { }
                }
                return s_GameAssembly;
            }
            set => s_GameAssembly = value;
        }

        public static bool QuitRequested { get; set; }

        public static bool IsShutDown { get; private set; }

        // Real time slept per simulated second inside RunFor/RunUntil, so that Task.Delay awaits can finish.
        public static float RealTimeScale { get; set; } = 0.1f;

        static readonly List<Exception> s_Exceptions = new List<Exception>();

        // Exceptions thrown by game callbacks (logged as Unity does, then the loop goes on).
        public static IReadOnlyList<Exception> Exceptions
        {
            get { lock (s_Exceptions) return s_Exceptions.ToArray(); }
        }

        internal static void RecordException(Exception e)
        {
            if (e == null) return;
            lock (s_Exceptions) s_Exceptions.Add(e);
        }

        // Hooks for the other stand-ins of this assembly (Input System, UI...). Not cleared by Reset.
        internal static event Action FrameStarted;
        internal static event Action FrameEnded;
        internal static event Action ResetDone;

        // ---- internal state ----
        internal static GameObject s_ConstructingOwner;
        internal static bool s_CreatingTemplate;
        internal static int s_ActivationSuspended;

        static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static readonly List<Behaviour> s_Behaviours = new List<Behaviour>();
        static int s_BehaviourCounter;
        static readonly List<Behaviour> s_StartQueue = new List<Behaviour>();
        internal static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();
        static readonly List<Object> s_PendingDestroy = new List<Object>();
        static readonly List<(Object obj, float due)> s_TimedDestroy = new List<(Object, float)>();
        static readonly List<Action> s_NextFrameActions = new List<Action>();
        static MainThreadContext s_Context;

        sealed class InvokeEntry
        {
            public MonoBehaviour owner;
            public string method;
            public float due;
            public float rate;
        }

        internal static string DefaultDataPath()
        {
            string env = Environment.GetEnvironmentVariable("PITCHFIRE_DATA");
            if (!string.IsNullOrEmpty(env)) return env;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pitchfire");
        }

        // ---- host API ----
        public static void Reset(string dataPath = null)
        {
            foreach (GameObject go in s_GameObjects.ToArray()) MarkDestroyedSilently(go);
            s_GameObjects.Clear();
            s_Behaviours.Clear();
            s_StartQueue.Clear();
            s_Coroutines.Clear();
            s_Invokes.Clear();
            s_PendingDestroy.Clear();
            s_TimedDestroy.Clear();
            s_NextFrameActions.Clear();
            s_ConstructingOwner = null;
            s_CreatingTemplate = false;
            s_ActivationSuspended = 0;
            lock (s_Exceptions) s_Exceptions.Clear();

            Time.ResetClock();
            Application.ClearHandlers();
            Application.s_PersistentDataPath = string.IsNullOrEmpty(dataPath) ? DefaultDataPath() : dataPath;
            Directory.CreateDirectory(Application.s_PersistentDataPath);
            PlayerPrefs.Reload();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            SceneManager.ResetState();
            Resources.ResetCache();
            CommandLineArgs = ProcessArgs();
            QuitRequested = false;
            IsShutDown = false;

            s_Context = new MainThreadContext();
            SynchronizationContext.SetSynchronizationContext(s_Context);
            ResetDone?.Invoke();
        }

        public static void Boot(string[] args, string firstScene = "MainMenu")
        {
            EnsureContext();
            CommandLineArgs = args ?? Array.Empty<string>();
            List<(MethodInfo method, RuntimeInitializeLoadType type)> inits = FindRuntimeInitializers();
            RunInitializers(inits, RuntimeInitializeLoadType.SubsystemRegistration);
            RunInitializers(inits, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunInitializers(inits, RuntimeInitializeLoadType.BeforeSplashScreen);
            RunInitializers(inits, RuntimeInitializeLoadType.BeforeSceneLoad);
            if (!string.IsNullOrEmpty(firstScene)) SceneManager.LoadScene(firstScene);
            RunInitializers(inits, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        static List<(MethodInfo, RuntimeInitializeLoadType)> FindRuntimeInitializers()
        {
            List<(MethodInfo, RuntimeInitializeLoadType)> result = new List<(MethodInfo, RuntimeInitializeLoadType)>();
            Assembly asm = GameAssembly;
            if (asm == null) return result;
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (Type t in types)
            {
                if (t.IsGenericTypeDefinition) continue;
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    RuntimeInitializeOnLoadMethodAttribute a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (a == null || m.GetParameters().Length != 0) continue;
                    result.Add((m, a.loadType));
                }
            }
            return result;
        }

        static void RunInitializers(List<(MethodInfo method, RuntimeInitializeLoadType type)> inits, RuntimeInitializeLoadType which)
        {
            foreach ((MethodInfo method, RuntimeInitializeLoadType type) in inits)
            {
                if (type != which) continue;
                try { method.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public static void Tick(float seconds = 1f / 60f)
        {
            EnsureContext();
            Time.Advance(seconds);
            FrameStarted?.Invoke();

            if (s_NextFrameActions.Count > 0)
            {
                Action[] actions = s_NextFrameActions.ToArray();
                s_NextFrameActions.Clear();
                foreach (Action a in actions) Guard(a);
            }
            s_Context.Pump();

            RunStarts();
            Behaviour[] behaviours = s_Behaviours.ToArray();
            // No FixedUpdate or physics step runs in this loop, unlike Unity's player loop.
            foreach (Behaviour b in behaviours) CallLoopMessage(b, "Update");
            RunInvokes();
            StepCoroutines(false);
            foreach (Behaviour b in behaviours) CallLoopMessage(b, "LateUpdate");
            Rendering.RenderPipelineManager.RenderCameras();
            // OnGUI is called once per frame here, unlike Unity, which calls it several times per
            // frame, once for each GUI event.
            foreach (Behaviour b in behaviours) CallLoopMessage(b, "OnGUI");
            StepCoroutines(true);
            // Pending destroys are carried out after rendering and OnGUI here, whereas Unity
            // carries them out after the Update loop and before rendering.
            ProcessDestroys();
            FrameEnded?.Invoke();
        }

        public static void RunFor(float seconds, float step = 1f / 60f)
        {
            if (step <= 0f) step = 1f / 60f;
            int frames = Math.Max(1, (int)Math.Round(seconds / step));
            for (int i = 0; i < frames; i++)
            {
                Tick(step);
                SleepReal(step);
            }
        }

        public static bool RunUntil(Func<bool> condition, float maxSeconds = 10f)
        {
            const float step = 1f / 60f;
            if (condition()) return true;
            float elapsed = 0f;
            while (elapsed < maxSeconds)
            {
                Tick(step);
                elapsed += step;
                if (condition()) return true;
                SleepReal(step);
            }
            return condition();
        }

        static void SleepReal(float step)
        {
            if (RealTimeScale <= 0f) return;
            double ms = step * RealTimeScale * 1000.0;
            if (ms >= 0.05) Thread.Sleep(TimeSpan.FromMilliseconds(ms));
        }

        public static void Shutdown()
        {
            if (IsShutDown) return;
            IsShutDown = true;
            EnsureContext();
            Application.RaiseQuitting();
            foreach (Behaviour b in s_Behaviours.ToArray())
            {
                if (b is MonoBehaviour mb && !mb.m_Destroyed) Messages.Call(mb, "OnApplicationQuit");
            }
            foreach (GameObject go in s_GameObjects.ToArray())
            {
                if (!go.m_Destroyed && ReferenceEquals(go.transform.m_Parent, null)) DestroyNow(go);
            }
        }

        public static void Post(Action action)
        {
            if (action == null) return;
            MainThreadContext ctx = s_Context ?? (s_Context = new MainThreadContext());
            ctx.Post(_ => action(), null);
        }

        // Runs the action at the start of the next Tick, before the SynchronizationContext queue (engine-internal).
        internal static void NextFrame(Action action) => s_NextFrameActions.Add(action);

        static void EnsureContext()
        {
            if (s_Context == null) s_Context = new MainThreadContext();
            if (SynchronizationContext.Current != s_Context) SynchronizationContext.SetSynchronizationContext(s_Context);
        }

        internal static void Guard(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // ---- registry ----
        internal static void RegisterGameObject(GameObject go)
        {
            if (go.m_IsTemplate) return;
            s_GameObjects.Add(go);
        }

        internal static IEnumerable<GameObject> AllGameObjects()
        {
            foreach (GameObject go in s_GameObjects.ToArray())
            {
                if (!go.m_Destroyed && !go.m_IsTemplate) yield return go;
            }
        }

        internal static void RegisterBehaviour(Behaviour b)
        {
            if (b.m_GameObject != null && b.m_GameObject.m_IsTemplate) return;
            if (s_Behaviours.Contains(b)) return;
            b.m_RegistrationOrder = ++s_BehaviourCounter;
            int order = ExecutionOrder(b.GetType());
            int index = s_Behaviours.Count;
            while (index > 0 && ExecutionOrder(s_Behaviours[index - 1].GetType()) > order) index--;
            s_Behaviours.Insert(index, b);
        }

        static readonly Dictionary<Type, int> s_OrderCache = new Dictionary<Type, int>();

        internal static int ExecutionOrder(Type t)
        {
            if (s_OrderCache.TryGetValue(t, out int order)) return order;
            DefaultExecutionOrder a = t.GetCustomAttribute<DefaultExecutionOrder>(true);
            order = a != null ? a.order : 0;
            s_OrderCache[t] = order;
            return order;
        }

        internal static List<T> SortByExecutionOrder<T>(IEnumerable<T> items) where T : Behaviour
            => items.Select((b, i) => (b, i)).OrderBy(p => ExecutionOrder(p.b.GetType())).ThenBy(p => p.i).Select(p => p.b).ToList();

        internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
        {
            bool wantGameObject = type == typeof(GameObject);
            foreach (GameObject go in AllGameObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (wantGameObject)
                {
                    yield return go;
                    continue;
                }
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (!c.m_Destroyed && type.IsInstanceOfType(c)) yield return c;
                }
            }
        }

        internal static void QueueStart(Behaviour b)
        {
            if (!(b is MonoBehaviour)) return;
            if (b.m_GameObject != null && b.m_GameObject.m_IsTemplate) return;
            if (!s_StartQueue.Contains(b)) s_StartQueue.Add(b);
        }

        // ---- activation ----
        internal static void PropagateActivation(GameObject root, bool nowActive)
        {
            if (s_ActivationSuspended > 0) return;
            List<Behaviour> list = new List<Behaviour>();
            GameObject.CollectInChildren(root, typeof(Behaviour), true, list);
            if (!nowActive)
            {
                foreach (Behaviour b in list)
                {
                    if (b is MonoBehaviour mb && !mb.m_GameObject.activeInHierarchy) mb.StopAllCoroutines();
                }
            }
            foreach (Behaviour b in list) b.RefreshState();
        }

        // Activates freshly built objects (scene load, Instantiate) after their fields are set.
        internal static void ActivateBuilt(IEnumerable<GameObject> roots, bool byExecutionOrder)
        {
            List<Behaviour> list = new List<Behaviour>();
            foreach (GameObject root in roots)
            {
                if (root == null) continue;
                GameObject.CollectInChildren(root, typeof(Behaviour), true, list);
            }
            List<Behaviour> ordered = byExecutionOrder ? SortByExecutionOrder(list) : list;
            foreach (Behaviour b in ordered) b.RefreshState();
        }

        // ---- player loop ----
        static void RunStarts()
        {
            if (s_StartQueue.Count == 0) return;
            List<Behaviour> batch = SortByExecutionOrder(s_StartQueue);
            s_StartQueue.Clear();
            foreach (Behaviour b in batch)
            {
                if (b.m_Destroyed || b.m_Started || !b.m_EnableCalled) continue;
                b.m_Started = true;
                b.OnStartMessage();
            }
        }

        static void CallLoopMessage(Behaviour b, string message)
        {
            if (!(b is MonoBehaviour mb)) return;
            if (mb.m_Destroyed || !mb.m_Started || !mb.m_EnableCalled) return;
            if (!Messages.Has(mb.GetType(), message)) return;
            if (!mb.m_GameObject.activeInHierarchy || !mb.m_Enabled) return;
            Messages.Call(mb, message);
        }

        internal static void AddInvoke(MonoBehaviour owner, string method, float delay, float rate)
        {
            if (owner == null || string.IsNullOrEmpty(method)) return;
            s_Invokes.Add(new InvokeEntry { owner = owner, method = method, due = Time.time + Math.Max(0f, delay), rate = rate });
        }

        internal static void CancelInvoke(MonoBehaviour owner, string method)
            => s_Invokes.RemoveAll(e => ReferenceEquals(e.owner, owner) && (method == null || e.method == method));

        internal static bool IsInvoking(MonoBehaviour owner, string method)
            => s_Invokes.Any(e => ReferenceEquals(e.owner, owner) && (method == null || e.method == method));

        static void RunInvokes()
        {
            if (s_Invokes.Count == 0) return;
            foreach (InvokeEntry e in s_Invokes.ToArray())
            {
                if (!s_Invokes.Contains(e)) continue;
                if (e.owner.m_Destroyed)
                {
                    s_Invokes.Remove(e);
                    continue;
                }
                if (Time.time < e.due) continue;
                if (e.rate > 0f) e.due += e.rate;
                else if (e.rate == 0f) e.due = Time.time;
                else s_Invokes.Remove(e);
                if (!Messages.Has(e.owner.GetType(), e.method))
                {
                    Debug.LogError("Trying to Invoke method: " + e.owner.GetType().Name + "." + e.method + " couldn't be called.");
                    s_Invokes.Remove(e);
                    continue;
                }
                Messages.Call(e.owner, e.method);
            }
        }

        static void StepCoroutines(bool endOfFrame)
        {
            if (s_Coroutines.Count == 0) return;
            foreach (Coroutine co in s_Coroutines.ToArray())
            {
                if (co.m_Done) continue;
                MonoBehaviour owner = co.m_Owner;
                if (owner.m_Destroyed || owner.m_GameObject == null || !owner.m_GameObject.activeInHierarchy)
                {
                    co.Stop();
                    continue;
                }
                if (co.IsReady(endOfFrame)) co.Advance();
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        // ---- destroy ----
        internal static void ScheduleDestroy(Object obj, float t)
        {
            if (t > 0f)
            {
                s_TimedDestroy.Add((obj, Time.time + t));
                return;
            }
            if (obj.m_DestroyPending) return;
            obj.m_DestroyPending = true;
            s_PendingDestroy.Add(obj);
        }

        static void ProcessDestroys()
        {
            for (int i = s_TimedDestroy.Count - 1; i >= 0; i--)
            {
                if (Time.time >= s_TimedDestroy[i].due)
                {
                    Object o = s_TimedDestroy[i].obj;
                    s_TimedDestroy.RemoveAt(i);
                    if (!o.m_Destroyed && !o.m_DestroyPending)
                    {
                        o.m_DestroyPending = true;
                        s_PendingDestroy.Add(o);
                    }
                }
            }
            int guard = 0;
            while (s_PendingDestroy.Count > 0 && guard++ < 100)
            {
                Object[] batch = s_PendingDestroy.ToArray();
                s_PendingDestroy.Clear();
                foreach (Object o in batch)
                {
                    if (!o.m_Destroyed) DestroyNow(o);
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    Debug.LogError("Destroying the Transform component of '" + t.name + "' is not permitted. Destroy the GameObject instead.");
                    obj.m_DestroyPending = false;
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                default:
                    if (obj is ScriptableObject so)
                    {
                        Messages.Call(so, "OnDisable");
                        Messages.Call(so, "OnDestroy");
                    }
                    obj.m_Destroyed = true;
                    break;
            }
        }

        static void DestroyComponent(Component c)
        {
            if (c is Behaviour b)
            {
                if (b.m_EnableCalled)
                {
                    b.m_EnableCalled = false;
                    b.OnDisableMessage();
                }
                if (b is MonoBehaviour mb)
                {
                    mb.StopAllCoroutines();
                    CancelInvoke(mb, null);
                    if (mb.m_Awoken) Messages.Call(mb, "OnDestroy");
                }
                s_Behaviours.Remove(b);
                s_StartQueue.Remove(b);
            }
            c.m_Destroyed = true;
            c.m_GameObject?.RemoveComponent(c);
        }

        static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroyed) return;
            List<GameObject> tree = new List<GameObject>();
            CollectTree(go, tree);
            List<Behaviour> behaviours = new List<Behaviour>();
            foreach (GameObject g in tree) g.CollectOwn(typeof(Behaviour), behaviours);
            foreach (Behaviour b in behaviours)
            {
                if (b.m_EnableCalled && !b.m_Destroyed)
                {
                    b.m_EnableCalled = false;
                    b.OnDisableMessage();
                }
            }
            foreach (Behaviour b in behaviours)
            {
                if (b is MonoBehaviour mb)
                {
                    mb.StopAllCoroutines();
                    CancelInvoke(mb, null);
                    if (mb.m_Awoken && !mb.m_Destroyed) Messages.Call(mb, "OnDestroy");
                }
            }
            // Objects parented under the tree during OnDestroy go too.
            tree.Clear();
            CollectTree(go, tree);
            Transform parent = go.transform.m_Parent;
            if (!ReferenceEquals(parent, null)) parent.m_Children.Remove(go.transform);
            go.transform.m_Parent = null;
            foreach (GameObject g in tree)
            {
                foreach (Component c in g.m_Components)
                {
                    c.m_Destroyed = true;
                    if (c is Behaviour b)
                    {
                        s_Behaviours.Remove(b);
                        s_StartQueue.Remove(b);
                    }
                }
                g.m_Destroyed = true;
                s_GameObjects.Remove(g);
            }
        }

        static void CollectTree(GameObject go, List<GameObject> tree)
        {
            tree.Add(go);
            foreach (Transform child in go.transform.m_Children.ToArray()) CollectTree(child.gameObject, tree);
        }

        static void MarkDestroyedSilently(GameObject go)
        {
            foreach (Component c in go.m_Components)
            {
                c.m_Destroyed = true;
                if (c is MonoBehaviour mb) mb.m_Coroutines.Clear();
            }
            go.m_Destroyed = true;
        }

        // Destroys every object outside the DontDestroyOnLoad scene (scene change).
        internal static void DestroySceneObjects()
        {
            foreach (GameObject go in s_GameObjects.ToArray())
            {
                if (go.m_Destroyed || !ReferenceEquals(go.transform.m_Parent, null)) continue;
                if (go.m_SceneHandle == SceneRegistry.DontDestroyOnLoadHandle) continue;
                DestroyNow(go);
            }
        }

        internal static List<GameObject> RootsOfScene(int handle)
        {
            List<GameObject> roots = new List<GameObject>();
            foreach (GameObject go in AllGameObjects())
            {
                if (go.m_SceneHandle == handle && ReferenceEquals(go.transform.m_Parent, null)) roots.Add(go);
            }
            return roots;
        }

        // ---- messages ----
        internal static class Messages
        {
            static readonly Dictionary<(Type, string), MethodInfo> s_Cache = new Dictionary<(Type, string), MethodInfo>();

            internal static MethodInfo Find(Type type, string name)
            {
                lock (s_Cache)
                {
                    if (s_Cache.TryGetValue((type, name), out MethodInfo cached)) return cached;
                    MethodInfo found = null;
                    for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
                    {
                        foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            if (m.Name == name && m.GetParameters().Length == 0 && !m.IsAbstract && !m.ContainsGenericParameters)
                            {
                                found = m;
                                break;
                            }
                        }
                        if (found != null) break;
                    }
                    s_Cache[(type, name)] = found;
                    return found;
                }
            }

            internal static bool Has(Type type, string name) => Find(type, name) != null;

            internal static object Call(Object target, string name)
            {
                MethodInfo m = Find(target.GetType(), name);
                if (m == null) return null;
                try
                {
                    return m.Invoke(target, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
                return null;
            }
        }

        // ---- the main-thread SynchronizationContext ----
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback callback, object state, ManualResetEventSlim done)> m_Queue =
                new ConcurrentQueue<(SendOrPostCallback, object, ManualResetEventSlim)>();
            readonly int m_MainThreadId = Environment.CurrentManagedThreadId;

            public override void Post(SendOrPostCallback d, object state) => m_Queue.Enqueue((d, state, null));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Environment.CurrentManagedThreadId == m_MainThreadId)
                {
                    d(state);
                    return;
                }
                using ManualResetEventSlim done = new ManualResetEventSlim(false);
                m_Queue.Enqueue((d, state, done));
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;

            internal void Pump()
            {
                int count = m_Queue.Count;
                for (int i = 0; i < count; i++)
                {
                    if (!m_Queue.TryDequeue(out var item)) break;
                    SynchronizationContext previous = Current;
                    SetSynchronizationContext(this);
                    try { item.callback(item.state); }
                    catch (Exception e) { Debug.LogException(e); }
                    finally
                    {
                        item.done?.Set();
                        SetSynchronizationContext(previous);
                    }
                }
            }
        }
    }

    // ---- coroutines and yield instructions ----
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Root;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        object m_Wait;
        float m_WaitUntilTime;
        int m_LastStepFrame = -1;
        bool m_LastStepAtEndOfFrame;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Root = routine;
            m_Stack.Push(routine);
        }

        internal void Stop()
        {
            m_Done = true;
            m_Stack.Clear();
            m_Owner.m_Coroutines.Remove(this);
        }

        internal bool IsReady(bool endOfFrame)
        {
            if (m_LastStepFrame == Time.frameCount && (m_LastStepAtEndOfFrame || !endOfFrame)) return false;
            switch (m_Wait)
            {
                case WaitForEndOfFrame _:
                    return endOfFrame;
                case WaitForSeconds _:
                    return !endOfFrame && Time.time >= m_WaitUntilTime;
                case Coroutine other:
                    return !endOfFrame && other.m_Done;
                case AsyncOperation op:
                    return !endOfFrame && op.isDone;
                default:
                    return !endOfFrame && m_LastStepFrame != Time.frameCount;
            }
        }

        internal void Advance()
        {
            bool endOfFrame = m_Wait is WaitForEndOfFrame;
            m_Wait = null;
            m_LastStepFrame = Time.frameCount;
            m_LastStepAtEndOfFrame = endOfFrame;
            while (!m_Done && m_Stack.Count > 0)
            {
                IEnumerator top = m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (m_Done) return;
                if (!moved)
                {
                    m_Stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested && !(current is Coroutine))
                {
                    m_Stack.Push(nested);
                    continue;
                }
                m_Wait = current;
                if (current is WaitForSeconds w) m_WaitUntilTime = Time.time + w.m_Seconds;
                return;
            }
            if (m_Stack.Count == 0) Stop();
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds) => m_Seconds = seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    // A yield instruction that waits while keepWaiting is true (checked once per frame).
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_Until = -1;

        public WaitForSecondsRealtime(float time) => waitTime = time;

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0) m_Until = Time.unscaledTimeAsDouble + waitTime;
                if (Time.unscaledTimeAsDouble < m_Until) return true;
                Reset();
                return false;
            }
        }

        public override void Reset() => m_Until = -1;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;

        public WaitUntil(Func<bool> predicate) => m_Predicate = predicate;

        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;

        public WaitWhile(Func<bool> predicate) => m_Predicate = predicate;

        public override bool keepWaiting => m_Predicate();
    }

    // Scene loads and web requests: isDone turns true by itself (set by the engine or the request stand-in).
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }

        public float progress { get; internal set; }

        Action<AsyncOperation> m_Completed;

        // Raised when the operation is done (at once for a handler added after that).
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone) Engine.Guard(() => value?.Invoke(this));
                else m_Completed += value;
            }
            remove => m_Completed -= value;
        }

        // Marks the operation done and raises completed (used by the engine and the other stand-ins).
        internal void Complete()
        {
            if (isDone) return;
            progress = 1f;
            isDone = true;
            Action<AsyncOperation> handler = m_Completed;
            m_Completed = null;
            if (handler != null) Engine.Guard(() => handler(this));
        }
    }
}
