/*
 * Reads an updater configuration from a JSON file into a typed object. Main takes the file path
 * from the first command-line argument and passes it to UpdateConfig.Load. Load checks the path
 * and the file, deserializes the JSON root into a dictionary and copies each known key into a
 * field through tolerant helpers. It then requires two fields to be present. Any failure surfaces
 * as an exception, which Main shows to the user before exiting with code 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ProductSearchUpdater
{
    /// <summary>
    /// Holds one update's settings. Load fills every field, and keys that are absent or null become
    /// an empty string, false or 0, so callers never see a null string.
    /// </summary>
    internal sealed class UpdateConfig
    {
        internal string SoftwareName;
        internal string CurrentVersion;
        internal string LatestVersion;
        internal string ReleaseNotes;
        internal string SummaryTitle;
        internal string SummaryMessage;
        internal string SummaryDetail;
        internal string PrimaryButtonLabel;
        internal string SecondaryButtonLabel;
        internal string CloseButtonLabel;
        internal string HotUpdateUrl;
        internal string DownloadUrl;
        internal string ExpectedSha256;
        internal string AppExePath;
        internal string TargetPath;
        internal string BackupPath;
        internal string TempAsarPath;
        internal string LogPath;
        internal string StatePath;
        internal bool ForceUpdate;
        internal int ParentPid;

        /// <summary>
        /// Fails in order on a blank path, a nonexistent file and a JSON null payload. A JSON root
        /// that is not an object makes the serializer itself throw.
        /// </summary>
        internal static UpdateConfig Load(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new InvalidOperationException("缺少配置路径。");
            }

            if (!File.Exists(path))
            {
                throw new FileNotFoundException("未找到更新配置文件。", path);
            }

            string json = File.ReadAllText(path, System.Text.Encoding.UTF8);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // JavaScriptSerializer gives back numbers as int, long, decimal or double, depending
            // on size and form, which is why SafeGetInt tests each of those types.
            Dictionary<string, object> payload = serializer.Deserialize<Dictionary<string, object>>(json);
            if (payload == null)
            {
                throw new InvalidOperationException("更新配置为空。");
            }

            UpdateConfig config = new UpdateConfig();
            config.SoftwareName = SafeGetString(payload, "softwareName");
            config.CurrentVersion = SafeGetString(payload, "currentVersion");
            config.LatestVersion = SafeGetString(payload, "latestVersion");
            config.ReleaseNotes = SafeGetString(payload, "releaseNotes");
            config.SummaryTitle = SafeGetString(payload, "summaryTitle");
            config.SummaryMessage = SafeGetString(payload, "summaryMessage");
            config.SummaryDetail = SafeGetString(payload, "summaryDetail");
            config.PrimaryButtonLabel = SafeGetString(payload, "primaryButtonLabel");
            config.SecondaryButtonLabel = SafeGetString(payload, "secondaryButtonLabel");
            config.CloseButtonLabel = SafeGetString(payload, "closeButtonLabel");
            config.HotUpdateUrl = SafeGetString(payload, "hotUpdateUrl");
            config.DownloadUrl = SafeGetString(payload, "downloadUrl");
            config.ExpectedSha256 = SafeGetString(payload, "expectedSha256");
            config.AppExePath = SafeGetString(payload, "appExePath");
            config.TargetPath = SafeGetString(payload, "targetPath");
            config.BackupPath = SafeGetString(payload, "backupPath");
            config.TempAsarPath = SafeGetString(payload, "tempAsarPath");
            config.LogPath = SafeGetString(payload, "logPath");
            config.StatePath = SafeGetString(payload, "statePath");
            config.ForceUpdate = SafeGetBoolean(payload, "forceUpdate");
            config.ParentPid = SafeGetInt(payload, "parentPid");

            // Only latestVersion and appExePath are mandatory. Every other string may legitimately
            // come back empty.
            if (string.IsNullOrWhiteSpace(config.LatestVersion))
            {
                throw new InvalidOperationException("更新配置缺少 latestVersion。");
            }

            if (string.IsNullOrWhiteSpace(config.AppExePath))
            {
                throw new InvalidOperationException("更新配置缺少 appExePath。");
            }

            return config;
        }

        /// <summary>
        /// Non-string values are formatted with the invariant culture, so a JSON 1.5 becomes "1.5"
        /// on any machine locale.
        /// </summary>
        private static string SafeGetString(IDictionary<string, object> payload, string key)
        {
            object raw;
            if (!payload.TryGetValue(key, out raw) || raw == null)
            {
                return string.Empty;
            }

            return Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// Accepts a JSON boolean or a string that bool.TryParse understands, such as "true" or
        /// "False". Other values, such as the number 1 or the string "yes", yield false.
        /// </summary>
        private static bool SafeGetBoolean(IDictionary<string, object> payload, string key)
        {
            object raw;
            if (!payload.TryGetValue(key, out raw) || raw == null)
            {
                return false;
            }

            if (raw is bool)
            {
                return (bool)raw;
            }

            bool parsed;
            if (bool.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), out parsed))
            {
                return parsed;
            }

            return false;
        }

        /// <summary>
        /// Narrowing casts run unchecked for long, so 5000000000 becomes 705032704. A fractional
        /// decimal or double is truncated, so 2.9 gives 2. A decimal outside the int range throws
        /// OverflowException instead.
        /// </summary>
        private static int SafeGetInt(IDictionary<string, object> payload, string key)
        {
            object raw;
            if (!payload.TryGetValue(key, out raw) || raw == null)
            {
                return 0;
            }

            if (raw is int)
            {
                return (int)raw;
            }

            if (raw is long)
            {
                return (int)(long)raw;
            }

            if (raw is decimal)
            {
                return (int)(decimal)raw;
            }

            if (raw is double)
            {
                return (int)(double)raw;
            }

            int parsed;
            // Handles numbers sent as strings: "42" gives 42, while "4.2" or "abc" fail here and
            // fall through to 0.
            if (int.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
            {
                return parsed;
            }

            return 0;
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Loads the config file named by the first argument. Returns 0 when it loads; otherwise
        /// shows the error in a message box and returns 1.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Without an argument the path is null, so Load throws and the user sees the
            // missing-path message.
            string path = args.Length > 0 ? args[0] : null;
            try
            {
                UpdateConfig.Load(path);
                return 0;
            }
            catch (Exception ex)
            {
                // Only the exception message is shown. The exception type and stack trace are not
                // displayed.
                MessageBox.Show(ex.Message);
                return 1;
            }
        }
    }
}
