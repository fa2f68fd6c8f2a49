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

        public virtual void Dispose() => Engine.Reset(DataPath);
    }
}
