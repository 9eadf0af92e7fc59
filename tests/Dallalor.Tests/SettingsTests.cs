/*
 * Writes a settings list to disk and reads it back through a second instance that shares the same
 * file name. The test checks that stored values survive the trip and that repeated increments add
 * up. Both instances turn compression off, so the save and the load agree on the format.
 */
using Dallalor.Core.DataObjects;
using UnityEngine;
using Xunit;

namespace Dallalor.Tests
{
    public class SettingsTests : GameTest
    {
        [Fact]
        public void SettingsAreWrittenAndReadBack()
        {
            var written = ScriptableObject.CreateInstance<SettingsList>();
            written._fileName = "gamesettings";
            written.dontCompress = true;
            written.Set("language", "French");
            written.Increment("launches");
            written.Increment("visits");
            written.Increment("visits");
            // ProcessQueue runs before Save. After the load, the read-back asserts expect the Set
            // value and both increment counts.
            written.ProcessQueue();
            written.Save();

            var read = ScriptableObject.CreateInstance<SettingsList>();
            read._fileName = "gamesettings";
            read.dontCompress = true;
            read.Load();

            Assert.True(read.loaded);
            Assert.Equal("French", read.Get("language"));
            Assert.Equal("1", read.Get("launches"));
            Assert.Equal("2", read.Get("visits"));
            // A key that was never written reads back as the text "null", not as a C# null.
            Assert.Equal("null", read.Get("resolution"));
        }
    }
}
