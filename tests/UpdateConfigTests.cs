/*
 * Tests for UpdateConfig.Load, which reads an update config from a JSON file. Each test writes
 * JSON into a temporary folder, loads it and checks the parsed fields or the exception thrown.
 * Parsing of strings, booleans and pids is covered, along with the defaults for absent keys and
 * the rejection of bad paths and of configs missing required keys.
 */
using System;
using System.IO;
using Xunit;

namespace ProductSearchUpdater.Tests
{
    public sealed class UpdateConfigTests : IDisposable
    {
        private const string Required = "\"latestVersion\": \"2.0.0\", \"appExePath\": \"C:\\\\App\\\\App.exe\"";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own random folder,
        /// which Dispose deletes recursively.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public UpdateConfigTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private UpdateConfig LoadJson(string json)
        {
            // A random file name lets one test load several configs without overwriting files.
            string path = Path.Combine(folder, Path.GetRandomFileName() + ".json");
            File.WriteAllText(path, json, System.Text.Encoding.UTF8);
            return UpdateConfig.Load(path);
        }

        private UpdateConfig LoadWith(string extra)
        {
            // Adds the test's extra keys after the required ones, so a test can vary one key and
            // still have a config that loads.
            return LoadJson("{" + Required + ", " + extra + "}");
        }

        [Fact]
        public void LoadsEachKeyIntoItsField()
        {
            UpdateConfig config = LoadWith("\"softwareName\": \"产品搜索\", \"currentVersion\": \"1.0.0\", "
                + "\"downloadUrl\": \"https://example.com/a.asar\", \"statePath\": \"state.json\", "
                + "\"forceUpdate\": true, \"parentPid\": 4321");

            Assert.Equal("产品搜索", config.SoftwareName);
            Assert.Equal("1.0.0", config.CurrentVersion);
            Assert.Equal("2.0.0", config.LatestVersion);
            Assert.Equal("https://example.com/a.asar", config.DownloadUrl);
            Assert.Equal("state.json", config.StatePath);
            Assert.Equal("C:\\App\\App.exe", config.AppExePath);
            Assert.True(config.ForceUpdate);
            Assert.Equal(4321, config.ParentPid);
        }

        [Fact]
        public void MissingKeysAndNullsGiveDefaults()
        {
            // An explicit null for releaseNotes must be treated the same as an absent key.
            UpdateConfig config = LoadWith("\"releaseNotes\": null");

            foreach (string value in new string[] { config.SoftwareName, config.CurrentVersion, config.ReleaseNotes,
                config.SummaryTitle, config.SummaryMessage, config.SummaryDetail, config.PrimaryButtonLabel,
                config.SecondaryButtonLabel, config.CloseButtonLabel, config.HotUpdateUrl, config.DownloadUrl,
                config.ExpectedSha256, config.TargetPath, config.BackupPath, config.TempAsarPath, config.LogPath,
                config.StatePath })
            {
                Assert.Equal(string.Empty, value);
            }

            Assert.False(config.ForceUpdate);
            Assert.Equal(0, config.ParentPid);
        }

        [Theory]
        [InlineData("true", true)]
        [InlineData("\"TRUE\"", true)]
        [InlineData("\"yes\"", false)]
        public void ForceUpdateReadsBooleansAndTheirText(string raw, bool expected)
        {
            Assert.Equal(expected, LoadWith("\"forceUpdate\": " + raw).ForceUpdate);
        }

        [Theory]
        [InlineData("\"1234\"", 1234)]
        [InlineData("4294967297", 1)]
        [InlineData("3.9", 3)]
        [InlineData("\"abc\"", 0)]
        public void ParentPidReadsNumbersAndNumericText(string raw, int expected)
        {
            Assert.Equal(expected, LoadWith("\"parentPid\": " + raw).ParentPid);
        }

        [Fact]
        public void ParentPidOutsideIntRangeWithFractionThrows()
        {
            // Unlike an integer, a fractional value outside the int range must throw instead of
            // wrapping.
            Assert.Throws<OverflowException>(() => LoadWith("\"parentPid\": 10000000000.5"));
        }

        [Fact]
        public void BadPathsAndConfigsThrow()
        {
            // Null or blank paths fail before any file access. A missing file raises
            // FileNotFoundException.
            Assert.Throws<InvalidOperationException>(() => UpdateConfig.Load(null));
            Assert.Throws<InvalidOperationException>(() => UpdateConfig.Load("  "));
            Assert.Throws<FileNotFoundException>(() => UpdateConfig.Load(Path.Combine(folder, "missing.json")));
            Assert.Equal("更新配置为空。", Assert.Throws<InvalidOperationException>(() => LoadJson("")).Message);
            Assert.Contains("latestVersion", Assert.Throws<InvalidOperationException>(
                () => LoadJson("{\"appExePath\": \"App.exe\"}")).Message);
            // A whitespace-only appExePath counts as missing.
            Assert.Contains("appExePath", Assert.Throws<InvalidOperationException>(
                () => LoadJson("{\"latestVersion\": \"2.0.0\", \"appExePath\": \" \"}")).Message);
        }
    }
}
