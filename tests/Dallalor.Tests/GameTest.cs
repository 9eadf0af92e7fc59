using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Dallalor.Tests.ByName", "Dallalor.Tests")]
[assembly: TestCaseOrderer("Dallalor.Tests.ByName", "Dallalor.Tests")]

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
            Dallalor.Core.Globals.making = Dallalor.Core.Globals.painting = Dallalor.Core.Globals.editingStorage = false;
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

    /// <summary>Runs the test classes and their tests in name order, so that every run takes the same path.</summary>
    public class ByName : ITestCollectionOrderer, ITestCaseOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);

        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase =>
            testCases.OrderBy(t => t.DisplayName, StringComparer.Ordinal);
    }
}
