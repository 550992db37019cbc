/*
 * Decides whether a fetched LauncherInfo names a newer launcher than the running assembly.
 */
using System;

namespace DorlaRex
{
    internal static class LauncherUpdater
    {
        public static Version CurrentVersion
        {
            get { return typeof(LauncherUpdater).Assembly.GetName().Version; }
        }

        public static bool IsNewer(LauncherInfo info)
        {
            Version latest;
            // Null, blank or unparsable versions count as not newer.
            return Version.TryParse((info.Version ?? string.Empty).Trim(), out latest) && latest > CurrentVersion;
        }
    }
}
