/*
 * Checks IniFile by writing keys in two sections and reading them back through a fresh instance. A
 * key that is rewritten keeps a single line in the file. It also checks that AppData creates
 * missing folders under the user's ApplicationData folder.
 */
using System;
using System.IO;
using Xunit;

namespace Valnotor.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void IniValuesReadBackBySectionAndKey()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
            try
            {
                var ini = new IniFile(path);
                ini.Write("window_size", "800x600", "config");
                ini.Write("resolution", "3", "config");
                ini.Write("location", "10x20", "focus");
                // The value is rewritten in place: the read gives "5", and the file keeps only one
                // resolution line.
                ini.Write("resolution", "5", "config");

                var reread = new IniFile(path);
                Assert.Equal("800x600", reread.Read("window_size", "config"));
                Assert.Equal("5", reread.Read("resolution", "config"));
                Assert.Equal("10x20", reread.Read("location", "focus"));
                // Keys are looked up per section, so a key from focus is not found in config.
                Assert.False(reread.KeyExists("location", "config"));
                Assert.False(reread.KeyExists("window_size", "memorymask"));
                // A missing key reads as an empty string, not null.
                Assert.Equal("", reread.Read("missing", "config"));
                Assert.Single(File.ReadAllLines(path), line => line.StartsWith("resolution"));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void AppDataCreatesMissingFolders()
        {
            string folder = "ValnotorTests" + Guid.NewGuid();
            // The relative path is placed under ApplicationData; neither the folder nor sub exists
            // yet because of the Guid.
            var appData = new AppData(Path.Combine(folder, "sub", "volume"));
            try
            {
                appData.WriteAllText("0.5");
                Assert.Equal("0.5", appData.ReadAllText());
            }
            finally
            {
                // Recursive delete of the whole test tree under ApplicationData.
                Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), folder), true);
            }
        }
    }
}
