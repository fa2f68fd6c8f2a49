// The start: does Unity's part for PitchFire on plain .NET. It passes the command line on, runs the
// RuntimeInitializeOnLoadMethod methods, loads "MainMenu" and runs frames in real time until the game quits.
// Between frames it reads Unity's input in text form from standard input (see README.md).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Threading;
using FishNet;
using FishNet.Connection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

static class Program
{
    static readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
    static readonly List<Key> Held = new List<Key>();

    static int Main(string[] args)
    {
        Engine.Reset();
        Engine.GameAssembly = Assembly.Load("PitchFire");
        var reader = new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) Lines.Add(line);
        }) { IsBackground = true };
        reader.Start();

        Engine.Boot(args, "MainMenu");
        var clock = Stopwatch.StartNew();
        double last = 0, waitUntil = 0;
        while (!Engine.QuitRequested)
        {
            double now = clock.Elapsed.TotalSeconds;
            Engine.Tick((float)Math.Max(now - last, 0.001));
            last = now;
            foreach (Key key in Held) Keyboard.current.Release(key);
            Held.Clear();
            while (now >= waitUntil && !Engine.QuitRequested && Lines.TryTake(out string line))
                waitUntil = now + Run(line.Trim());
            Thread.Sleep(15);
        }
        Engine.Shutdown();
        return 0;
    }

    // Runs one input line; returns how many seconds to wait before the next one.
    static double Run(string line)
    {
        if (line.Length == 0 || line.StartsWith("#")) return 0;
        string[] words = line.Split(' ', 2);
        string rest = words.Length > 1 ? words[1].Trim() : "";
        try
        {
            switch (words[0])
            {
                case "press":
                    if (GUI.Click(rest)) return 0.001; // an OnGUI button or grid entry (drawn on top): clicked on the next OnGUI pass
                    GameObject pressed = FindActive(rest);
                    Button button = pressed?.GetComponent<Button>();
                    UnityEvent onClick = button != null ? button.onClick : ClickEventOf(pressed);
                    if (onClick == null) Console.WriteLine($"[Player] no active button '{rest}'");
                    else if (button != null && !button.interactable) Console.WriteLine($"[Player] button '{rest}' is not interactable");
                    else onClick.Invoke();
                    return 0;
                case "call": Call(rest); return 0;
                case "join":
                    NetworkConnection joined = InstanceFinder.ServerManager?.ConnectSimulatedRemoteClient(rest);
                    Console.WriteLine(joined == null ? "[Player] no server is running" : $"[Player] {rest} joined as connection {joined.ClientId}");
                    return 0;
                case "type":
                    string path = rest, text = ""; // the path is the longest start of the line that names an active object
                    for (int space = rest.LastIndexOf(' '); FindActive(path) == null && space > 0; space = rest.LastIndexOf(' ', space - 1))
                        (path, text) = (rest.Substring(0, space), rest.Substring(space + 1));
                    GameObject target = FindActive(path);
                    TMP_InputField field = target?.GetComponent<TMP_InputField>();
                    Slider slider = target?.GetComponentInChildren<Slider>(); // a UI Slider, or a kit slider holding one
                    if (field != null) field.text = text;
                    else if (slider != null) slider.value = float.Parse(text, CultureInfo.InvariantCulture); // fires onValueChanged, as a drag
                    else Console.WriteLine($"[Player] no active input field or slider '{path}'");
                    return 0;
                case "key":
                    Key key = (Key)Enum.Parse(typeof(Key), rest, true);
                    Keyboard.current.Press(key);
                    Held.Add(key);
                    return 0.001;
                case "wait": return double.Parse(rest, CultureInfo.InvariantCulture);
                case "show": Show(); return 0;
                case "quit": Application.Quit(); return 0;
                default: Console.WriteLine($"[Player] unknown command '{words[0]}'"); return 0;
            }
        }
        catch (Exception e)
        {
            Console.WriteLine($"[Player] {line}: {e.GetBaseException().Message}");
            return 0;
        }
    }

    // A UI kit's button (Heat's PanelButton, ...): its public onClick event.
    static UnityEvent ClickEventOf(GameObject target) => target == null ? null : target.GetComponents<MonoBehaviour>()
        .Select(c => c.GetType().GetField("onClick")?.GetValue(c) ?? c.GetType().GetProperty("onClick")?.GetValue(c))
        .OfType<UnityEvent>().FirstOrDefault();

    static IEnumerable<Transform> ActiveRoots() =>
        Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.parent == null);

    static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

    // An active GameObject by path from its root ("Canvas/Panel/Button") or, failing that, by name anywhere.
    static GameObject FindActive(string path)
    {
        foreach (Transform root in ActiveRoots())
        {
            if (path == root.name) return root.gameObject;
            if (path.StartsWith(root.name + "/"))
            {
                Transform found = root.Find(path.Substring(root.name.Length + 1));
                if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
            }
        }
        return Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
            .Where(t => t.name == path || PathOf(t).EndsWith("/" + path))
            .Select(t => t.gameObject).FirstOrDefault();
    }

    // A public method that no scene button reaches: on the first live component of TYPE, or a public
    // static method of any game type. A delegate parameter (not given on the line) gets one that prints its call;
    // an IEnumerator result runs as a coroutine.
    static void Call(string rest)
    {
        string[] parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int dot = parts[0].LastIndexOf('.');
        string typeName = parts[0].Substring(0, dot), methodName = parts[0].Substring(dot + 1);
        string[] args = parts.Skip(1).ToArray();
        // Types of that name (two UI kits may share one), each tried for a matching public method and a live component.
        foreach (Type type in AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes())
            .Where(t => (typeof(Component).IsAssignableFrom(t) || t.Assembly == Engine.GameAssembly) && (t.FullName == typeName || t.Name == typeName)))
        {
            MethodInfo method = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == methodName && (m.IsStatic || typeof(Component).IsAssignableFrom(type))
                    && m.GetParameters().Count(p => !IsDelegate(p)) == args.Length);
            if (method == null) continue;
            int next = 0;
            object[] values = method.GetParameters().Select(p => IsDelegate(p) ? Printer(p)
                : p.ParameterType.IsEnum ? Enum.Parse(p.ParameterType, args[next++], true)
                : Convert.ChangeType(args[next++], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
            if (method.IsStatic) { RunResult(method.Invoke(null, values)); return; }
            MethodInfo find = typeof(Object).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .First(m => m.Name == "FindObjectsByType" && m.IsGenericMethod && m.GetParameters().Length == 2)
                .MakeGenericMethod(type);
            var all = (Object[])find.Invoke(null, new object[] { FindObjectsInactive.Include, FindObjectsSortMode.None });
            Component target = all.Cast<Component>().OrderByDescending(c => c.gameObject.activeInHierarchy).FirstOrDefault();
            if (target != null) { RunResult(method.Invoke(target, values)); return; }
        }
        Console.WriteLine($"[Player] no live {typeName} with a public {methodName} taking {args.Length} arguments");
    }

    static bool IsDelegate(ParameterInfo parameter) => typeof(Delegate).IsAssignableFrom(parameter.ParameterType);

    // A callback of the parameter's delegate type that prints what it is called with.
    static Delegate Printer(ParameterInfo parameter)
    {
        MethodInfo invoke = parameter.ParameterType.GetMethod("Invoke");
        ParameterExpression[] inputs = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
        Expression print = Expression.Call(typeof(Program).GetMethod(nameof(PrintCallback), BindingFlags.NonPublic | BindingFlags.Static),
            Expression.Constant(parameter.Name), Expression.NewArrayInit(typeof(object), inputs.Select(i => Expression.Convert(i, typeof(object)))));
        return Expression.Lambda(parameter.ParameterType, Expression.Block(print, Expression.Default(invoke.ReturnType)), inputs).Compile();
    }

    static void PrintCallback(string name, object[] values) => Console.WriteLine($"[Player] {name}({string.Join(", ", values)})");

    // An IEnumerator result runs as a coroutine, on an object of the start's own that survives scene loads.
    static void RunResult(object result)
    {
        if (!(result is System.Collections.IEnumerator routine)) return;
        if (s_Coroutines == null)
        {
            s_Coroutines = new GameObject("Player calls").AddComponent<CallCoroutines>();
            Object.DontDestroyOnLoad(s_Coroutines.gameObject);
        }
        s_Coroutines.StartCoroutine(routine);
    }

    static CallCoroutines s_Coroutines;

    sealed class CallCoroutines : MonoBehaviour
    {
    }

    // What the screen shows: the active objects that carry text or a control, by path, with their text.
    static void Show()
    {
        var output = new StringBuilder("[Screen] scene " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + "\n");
        foreach (Transform root in ActiveRoots()) Show(root, output);
        foreach (string text in GUI.DrawnText) output.Append("  [OnGUI] ").Append(text.Replace("\n", " | ")).Append('\n');
        Console.Write(output.ToString());
    }

    static void Show(Transform t, StringBuilder output)
    {
        if (!t.gameObject.activeInHierarchy || t.GetComponent<CanvasGroup>()?.alpha == 0f) return; // hidden by a faded group
        var text = t.GetComponent<TMP_Text>();
        string line = null;
        if (t.GetComponent<Button>() != null) line = t.GetComponent<Button>().interactable ? "[button]" : "[button, off]";
        else if (ClickEventOf(t.gameObject) != null) line = "[button]";
        if (t.GetComponent<Slider>() != null) line = "[slider " + t.GetComponent<Slider>().value.ToString("0.##", CultureInfo.InvariantCulture) + "]";
        object isOn = t.GetComponents<MonoBehaviour>().Select(c => c.GetType().GetProperty("isOn")?.GetValue(c) ?? c.GetType().GetField("isOn")?.GetValue(c)).FirstOrDefault(v => v is bool);
        if (isOn != null) line = "[switch " + ((bool)isOn ? "on" : "off") + "]";
        if (t.GetComponent<TMP_InputField>() != null) line = "[input] " + t.GetComponent<TMP_InputField>().text;
        if (text != null && text.enabled && !string.IsNullOrEmpty(text.text)) line = (line == null ? "" : line + " ") + text.text.Replace("\n", " | ");
        if (line != null) output.Append("  ").Append(PathOf(t)).Append(": ").Append(line).Append('\n');
        foreach (Transform child in t) Show(child, output);
    }
}
