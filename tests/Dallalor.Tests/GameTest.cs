using System;
using System.IO;
using System.Reflection;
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
            Directory.CreateDirectory(Path.Combine(home, "Documents"));
            Environment.SetEnvironmentVariable("HOME", home);
            typeof(Dallalor.Core.Globals).GetField("_buildTypeSet", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Dallalor.Core.Globals.saveGame = "01";
            Dallalor.Core.Globals.username = "Player";
            Dallalor.Core.Globals.gamePadMode = false;
            foreach (FieldInfo f in typeof(Dallalor.Core.Loc).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                if (f.Name != "notAscii") f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
            Host.Reset();
            UnityEngine.Random.InitState(1);
        }

        public void Dispose()
        {
            Host.Reset();
            try { Directory.Delete(home, true); } catch (IOException) { }
        }
    }
}
