using System;
using System.IO;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PitchFire.Tests
{
    // Each test gets a fresh engine with its own data folder (PlayerPrefs, cloud files).
    public abstract class TestGame : IDisposable
    {
        protected readonly string DataPath = Path.Combine(Path.GetTempPath(), "pitchfire-tests", Guid.NewGuid().ToString("N"));

        protected TestGame()
        {
            Directory.CreateDirectory(DataPath);
            Engine.Reset(DataPath);
        }

        // Ends like the program does (quit, OnDestroy: the network stops and forgets its players), then wipes the engine.
        public virtual void Dispose()
        {
            Engine.Shutdown();
            Engine.Reset(DataPath);
        }
    }
}
