using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PitchFire.Tests
{
    // Each test gets a fresh engine with its own data folder (PlayerPrefs, cloud files).
    public abstract class TestGame : IDisposable
    {
        /// <summary>
        /// A new GUID folder per test, so PlayerPrefs and cloud files written by one test never
        /// reach the next.
        /// </summary>
        protected readonly string DataPath = Path.Combine(Path.GetTempPath(), "pitchfire-tests", Guid.NewGuid().ToString("N"));

        protected TestGame()
        {
            // The folder must exist before the engine is reset onto it.
            Directory.CreateDirectory(DataPath);
            Engine.Reset(DataPath);
            // A fresh run: the game resets its statics at SubsystemRegistration, as in Unity.
            foreach (MethodInfo reset in Engine.GameAssembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)))
                if (reset.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == RuntimeInitializeLoadType.SubsystemRegistration)
                    reset.Invoke(null, null);
            Unity.FPS.Party.PartyArenaTransition.Clear(); // no reset hook; a test may end before the arena consumed it
        }

        // What is printed to standard output (stand-in effects such as "[OpenURL] ...") while the action runs.
        protected static string Printed(Action action)
        {
            var printed = new StringWriter();
            TextWriter console = Console.Out;
            // Console.Out is global. The assembly attribute turns off parallel tests, so no other
            // test's output lands in this writer.
            Console.SetOut(printed);
            // The finally block restores the console even when the action throws, so later output
            // is not captured here.
            try { action(); }
            finally { Console.SetOut(console); }
            return printed.ToString();
        }

        // Ends like the program does (quit, OnDestroy: the network stops and forgets its players), then wipes the engine.
        public virtual void Dispose()
        {
            // Shutdown runs before Reset so the network has stopped before the engine state is
            // wiped.
            Engine.Shutdown();
            Engine.Reset(DataPath);
        }
    }
}
