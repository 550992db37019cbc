/*
 * Plain property bags that JavaScriptSerializer fills from a launcher-info JSON document.
 * RateEntry is the name/value pair also used by LauncherConfig.Rates.
 */
using System.Collections.Generic;

namespace DorlaRex
{
    /// <summary>The launcher-info document: the newest launcher, links, rates and server time.</summary>
    sealed class LauncherInfo
    {
        /// <summary>
        /// Parsed by LauncherUpdater.IsNewer as a System.Version string.
        /// </summary>
        public string Version { get; set; }
        public string DownloadUrl { get; set; }
        public string WebsiteUrl { get; set; }
        public string DiscordUrl { get; set; }
        public string RegisterUrl { get; set; }
        public string PremiumUrl { get; set; }
        public List<RateEntry> Rates { get; set; }
        public int? ServerUtcOffsetMinutes { get; set; }
        public string ServerTimeLabel { get; set; }
    }

    sealed class RateEntry
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
