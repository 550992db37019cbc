/*
 * Holds the launcher's settings and reads them from a JSON file. The constructor sets the
 * defaults. Load lets the file override only the keys it contains, then turns null lists into
 * empty ones. ResolveGameRoot turns the configured game folder into an absolute path based on the
 * executable's folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace DorlaRex
{
    /// <summary>
    /// The launcher's settings, read from launcher.json beside the executable. A missing file or
    /// key keeps the default below.
    /// </summary>
    internal sealed class LauncherConfig
    {
        public LauncherConfig()
        {
            ManifestUrls = new string[0];
            MirrorBaseUrls = new string[0];
            LauncherInfoUrls = new string[0];
            NetworkTimeoutSeconds = 30;
            DownloadAttempts = 4;
            StallTimeoutSeconds = 30;
            ProductName = "RenriZa";
            Subtitle = "Lineage II Classic";
            Rates = new List<RateEntry>();
            ServerPort = 2106;
            GamePort = 7777;
            GameExecutable = "system/L2.exe";
        }

        /// <summary>
        /// The folder the executable was loaded from, as reported by the current AppDomain;
        /// ResolveGameRoot and relative settings are based on it.
        /// </summary>
        public static string BaseDirectory
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public string[] ManifestUrls { get; set; }
        public string[] MirrorBaseUrls { get; set; }
        public string[] LauncherInfoUrls { get; set; }
        public int NetworkTimeoutSeconds { get; set; }
        public int DownloadAttempts { get; set; }
        public int StallTimeoutSeconds { get; set; }
        public string ProductName { get; set; }
        public string Subtitle { get; set; }
        public string BackgroundImage { get; set; }
        public string WebsiteUrl { get; set; }
        public string DiscordUrl { get; set; }
        public string PremiumUrl { get; set; }
        public string RegisterUrl { get; set; }
        public List<RateEntry> Rates { get; set; }
        /// <summary>
        /// Nullable, so a file that leaves this key out can be told apart from an offset of zero.
        /// </summary>
        public int? ServerUtcOffsetMinutes { get; set; }
        public string ServerTimeLabel { get; set; }
        public string ServerHost { get; set; }
        public int ServerPort { get; set; }
        public int GamePort { get; set; }
        public string GameDirectory { get; set; }
        public string GameExecutable { get; set; }
        public string LaunchArguments { get; set; }

        public static LauncherConfig Load(string path)
        {
            // JavaScriptSerializer builds the object with the default constructor and then sets
            // only the keys present, so absent keys keep their defaults. A malformed file throws
            // out of Load.
            LauncherConfig config = File.Exists(path)
                ? new JavaScriptSerializer().Deserialize<LauncherConfig>(File.ReadAllText(path, Encoding.UTF8))
                : null;
            // A file whose whole content is JSON null deserializes to null, so the defaults are
            // rebuilt here.
            config = config ?? new LauncherConfig();
            // An explicit null in the file would overwrite the constructor's empty arrays, so
            // every list is restored. Callers can then enumerate without null checks.
            config.ManifestUrls = config.ManifestUrls ?? new string[0];
            config.MirrorBaseUrls = config.MirrorBaseUrls ?? new string[0];
            config.LauncherInfoUrls = config.LauncherInfoUrls ?? new string[0];
            config.Rates = config.Rates ?? new List<RateEntry>();
            return config;
        }

        public string ResolveGameRoot()
        {
            // A blank or missing GameDirectory means the game lives beside the launcher.
            if (string.IsNullOrWhiteSpace(GameDirectory))
                return BaseDirectory;
            // Path.Combine keeps an absolute GameDirectory as it is. A relative one is joined and
            // normalized, so with base C:\L\ the value "..\game" resolves to C:\game.
            return Path.GetFullPath(Path.Combine(BaseDirectory, GameDirectory));
        }
    }
}
