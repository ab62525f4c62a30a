/*
 * Round-trip tests for UpdateConfiguration at its fixed ConfigurationPath: a saved configuration
 * loads back with its file list, and a truncated file loads as a new default object instead of
 * throwing.
 */
using AutoUpdater.Core;
using System;
using System.IO;
using Xunit;

namespace UpdateService.Tests
{
    // Both tests use UpdateConfiguration.xml beside the test assembly, so they stay in one class.
    public class UpdateConfigurationTests
    {
        [Fact]
        public void SavedConfigurationLoadsWithItsFileList()
        {
            var config = new UpdateConfiguration() { AppName = "Demo", ClientVersion = 3 };
            config.FileList.Add(new FileUnit("plugins\\b.dll", 2, 10, DateTime.Now) { MD5 = "0AFF", VersionId = "1.0.0.0.0010" });
            config.Save();

            // VersionId is left out of the saved XML, which is why the loaded unit has it null
            // below.
            Assert.DoesNotContain("VersionId", File.ReadAllText(UpdateConfiguration.ConfigurationPath));
            var loaded = UpdateConfiguration.Load(UpdateConfiguration.ConfigurationPath);
            Assert.Equal("Demo", loaded.AppName);
            Assert.Equal(3, loaded.ClientVersion);
            var unit = Assert.Single(loaded.FileList);
            Assert.Equal("plugins\\b.dll", unit.FileRelativePath);
            Assert.Equal(2f, unit.Version);
            Assert.Equal("0AFF", unit.MD5);
            Assert.Null(unit.VersionId);
        }

        [Fact]
        public void CorruptConfigurationLoadsAsNewDefault()
        {
            // The root element is never closed, so the XML cannot be parsed.
            File.WriteAllText(UpdateConfiguration.ConfigurationPath, "<UpdateConfiguration><AppName>Demo");

            var loaded = UpdateConfiguration.Load(UpdateConfiguration.ConfigurationPath);
            Assert.Null(loaded.AppName);
            Assert.Equal(0, loaded.ClientVersion);
            Assert.Empty(loaded.FileList);
        }
    }
}
