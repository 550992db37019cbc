/*
 * Defines the data shapes used in patching. A manifest lists files with their size and SHA-256,
 * optionally with a gzip copy. PendingFile pairs a manifest entry with its local destination, and
 * ProgressInfo is a progress snapshot with file, byte and speed figures. The verification cache
 * stores each file's size, last-write ticks and hash under a manifest version.
 */
using System;
using System.Collections.Generic;

namespace DorlaRex
{
    sealed class PatchManifest
    {
        public string Version { get; set; }
        public string BaseUrl { get; set; }
        public List<PatchFile> Files { get; set; }
    }

    sealed class PatchFile
    {
        public string Path { get; set; }
        /// <summary>
        /// Size and Sha256 describe the file once it is unpacked. GzSize and GzSha256 describe the
        /// compressed copy.
        /// </summary>
        public long Size { get; set; }
        public string Sha256 { get; set; }
        public string Url { get; set; }
        public long GzSize { get; set; }
        public string GzSha256 { get; set; }

        /// <summary>The manifest offers a compressed copy, gz/&lt;sha256&gt;.gz beside BaseUrl and each mirror.</summary>
        public bool HasGzip
        {
            // Both a positive GzSize and a non-blank GzSha256 are required, so a manifest that
            // gives only one of them falls back to the plain file.
            get { return GzSize > 0L && !string.IsNullOrWhiteSpace(GzSha256); }
        }

        /// <summary>The bytes that will be fetched: the compressed copy where there is one.</summary>
        public long DownloadSize
        {
            // For example, GzSize 400 with a hash gives 400. Without gzip and with Size 1000 it
            // gives 1000, and a negative Size is clamped to 0.
            get { return HasGzip ? GzSize : Math.Max(0L, Size); }
        }
    }

    sealed class PendingFile
    {
        public PatchFile File { get; set; }
        public string Destination { get; set; }
    }

    sealed class ProgressInfo
    {
        public string Message { get; set; }
        public int CompletedFiles { get; set; }
        public int TotalFiles { get; set; }
        public long CompletedBytes { get; set; }
        public long TotalBytes { get; set; }
        public double BytesPerSecond { get; set; }
        public double SecondsRemaining { get; set; }
        public bool IsScanning { get; set; }
    }

    sealed class VerificationCache
    {
        public string ManifestVersion { get; set; }
        public Dictionary<string, VerificationCacheEntry> Files { get; set; }
    }

    sealed class VerificationCacheEntry
    {
        public long Size { get; set; }
        /// <summary>
        /// Stored as raw ticks rather than a DateTime.
        /// </summary>
        public long LastWriteUtcTicks { get; set; }
        public string Sha256 { get; set; }
    }
}
