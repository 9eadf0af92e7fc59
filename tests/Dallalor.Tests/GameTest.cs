using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dallalor.Tests
{
    /// <summary>Each test starts on an empty engine with its own home folder (saves go under MyDocuments).</summary>
    public abstract class GameTest : IDisposable
    {
        protected readonly string home;

        protected GameTest()
        {
            home = Path.Combine(Path.GetTempPath(), "dallalor-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("HOME", home);
            Host.Reset();
        }

        public void Dispose()
        {
            Host.Reset();
            try { Directory.Delete(home, true); } catch (IOException) { }
        }
    }
}
