/*
 * Keeps a local game directory in step with a remote patch manifest: it loads the manifest from
 * the first working source, checks local files against manifest sizes and SHA-256 hashes, and
 * downloads the files that differ. A JSON verification cache kept per game directory under local
 * application data lets a later scan skip hashing a file whose size, write time and expected hash
 * match its last verified record. The calls run in order: LoadManifestAsync, then ScanAsync (which
 * sets the cache path and replaces the in-memory cache), then DownloadAsync (which adds each
 * placed file to that cache and saves it). Each download goes through DownloadVerifiedAsync, which
 * retries across sources with backoff, resumes partial files with range requests, and hash-checks
 * the result before it is moved into place. Progress goes out through IProgress, throttled to
 * about five updates per second.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DorlaRex
{
    /// <summary>
    /// Disposing releases both HttpClient instances it owns. The cache fields are shared between a
    /// scan and the downloads that follow it, so each new scan replaces whatever an earlier
    /// download cycle recorded.
    /// </summary>
    sealed class GameUpdater : IDisposable
    {
        /// <summary>
        /// Also sets the per-server connection limit of the download handler, so the semaphore in
        /// DownloadAsync and the connection pool allow the same number of concurrent transfers.
        /// </summary>
        private const int MaxParallelDownloads = 6;
        /// <summary>
        /// Upper bound on scan worker tasks; fewer are started when the manifest has fewer files.
        /// </summary>
        private const int MaxParallelScans = 4;
        /// <summary>
        /// 256 KiB buffer, used for file copies, decompression and HTTP body reads.
        /// </summary>
        private const int DownloadBufferSize = 256 * 1024;
        /// <summary>
        /// 1 MiB read buffer used only while hashing.
        /// </summary>
        private const int HashBufferSize = 1024 * 1024;
        /// <summary>
        /// One fifth of a second in Stopwatch ticks; with a frequency of 10,000,000 this is
        /// 2,000,000 ticks. The Max keeps the interval at least 1 tick when the frequency is below
        /// 5.
        /// </summary>
        private static readonly long ProgressIntervalTicks =
            Math.Max(1L, Stopwatch.Frequency / 5L);

        private readonly LauncherConfig _config;
        private readonly HttpClient _manifestHttp;
        private readonly HttpClient _downloadHttp;
        /// <summary>
        /// Guards the _verificationCache reference and its dictionary, which concurrent download
        /// tasks write to.
        /// </summary>
        private readonly object _verificationCacheLock = new object();
        /// <summary>
        /// Null until ScanAsync first runs; DownloadAsync and SaveVerificationCache skip cache work
        /// while it is null.
        /// </summary>
        private VerificationCache _verificationCache;
        /// <summary>
        /// Set as a side effect of LoadVerificationCache; while it is empty, SaveVerificationCache
        /// writes nothing.
        /// </summary>
        private string _verificationCachePath;

        public GameUpdater(LauncherConfig config)
        {
            _config = config;
            // This is a process-wide setting. It only ever raises the limit to at least 8 and
            // never lowers it.
            ServicePointManager.DefaultConnectionLimit =
                Math.Max(ServicePointManager.DefaultConnectionLimit, 8);

            // The manifest client allows two connections per server and uses the configured
            // network timeout.
            var manifestHandler = new HttpClientHandler { MaxConnectionsPerServer = 2 };
            _manifestHttp = new HttpClient(manifestHandler, true);
            _manifestHttp.Timeout = TimeSpan.FromSeconds(config.NetworkTimeoutSeconds);
            _manifestHttp.DefaultRequestHeaders.UserAgent.ParseAdd("RenriZaLauncher/1.2");

            var downloadHandler = new HttpClientHandler
            {
                MaxConnectionsPerServer = MaxParallelDownloads
            };
            _downloadHttp = new HttpClient(downloadHandler, true);
            // No overall timeout, because a large transfer may run for a long time.
            // DownloadSourceAsync detects stalled transfers with its own timer instead.
            _downloadHttp.Timeout = Timeout.InfiniteTimeSpan;
            _downloadHttp.DefaultRequestHeaders.UserAgent.ParseAdd("RenriZaLauncher/1.2");
        }

        /// <summary>
        /// Tries each non-blank source in configured order and returns the first one that yields a
        /// manifest with a file list. A failure on one source only moves on to the next.
        /// </summary>
        public async Task<PatchManifest> LoadManifestAsync(CancellationToken token)
        {
            // Only the most recent failure is kept. It becomes the inner exception when no source
            // succeeds.
            Exception lastError = null;
            foreach (string source in _config.ManifestUrls.Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                try
                {
                    string json;
                    Uri uri;
                    // Only absolute http or https URIs are fetched over the network. Any other
                    // string is read as a local file path, with relative paths resolved against
                    // LauncherConfig.BaseDirectory.
                    if (Uri.TryCreate(source, UriKind.Absolute, out uri) &&
                        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                    {
                        UriBuilder builder = new UriBuilder(uri);
                        // UriBuilder.Query returns a leading '?', which is trimmed so the stamp is
                        // appended cleanly. For example, "?ch=a" becomes
                        // "ch=a&launcher_ts=<ticks>", and an empty query becomes just
                        // "launcher_ts=<ticks>".
                        string existingQuery = builder.Query.TrimStart('?');
                        string cacheBust = "launcher_ts=" + DateTime.UtcNow.Ticks.ToString(
                            CultureInfo.InvariantCulture);
                        builder.Query = string.IsNullOrWhiteSpace(existingQuery)
                            ? cacheBust
                            : existingQuery + "&" + cacheBust;

                        using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, builder.Uri))
                        {
                            // The no-cache and no-store headers, together with the changing query
                            // stamp, keep intermediate caches from returning an older manifest.
                            request.Headers.CacheControl = new CacheControlHeaderValue
                            {
                                NoCache = true,
                                NoStore = true
                            };
                            using (HttpResponseMessage response = await _manifestHttp
                                .SendAsync(request, HttpCompletionOption.ResponseContentRead, token)
                                .ConfigureAwait(false))
                            {
                                // A non-success status throws. The catch below records it, and the
                                // loop continues with the next source.
                                response.EnsureSuccessStatusCode();
                                json = await response.Content.ReadAsStringAsync()
                                    .ConfigureAwait(false);
                            }
                        }
                    }
                    else
                    {
                        string localPath = Path.IsPathRooted(source)
                            ? source
                            : Path.Combine(LauncherConfig.BaseDirectory, source);
                        json = File.ReadAllText(localPath, Encoding.UTF8);
                    }

                    // Raises the serializer's default JSON length limit so that large manifests
                    // can be parsed.
                    PatchManifest manifest = new JavaScriptSerializer
                    {
                        MaxJsonLength = int.MaxValue
                    }.Deserialize<PatchManifest>(json);

                    // A manifest without a file list counts as a failure of this source, just like
                    // a network error.
                    if (manifest == null || manifest.Files == null)
                        throw new InvalidDataException("Invalid manifest: file list is missing.");

                    return manifest;
                }
                catch (Exception ex)
                {
                    // Every exception is caught here, including cancellation, so the token is
                    // rechecked right after.
                    lastError = ex;
                }
                // Once cancellation is requested, the remaining sources are not tried and the loop
                // ends with OperationCanceledException.
                token.ThrowIfCancellationRequested();
            }

            // Also reached when no source is configured; in that case the inner exception is null.
            throw new InvalidOperationException("No update source responded.", lastError);
        }

        /// <summary>
        /// Returns the manifest entries that are missing or differ locally, in manifest order, and
        /// replaces the verification cache with records for the files found up to date. Workers
        /// claim indexes from a shared counter, so each entry is handled once, and each result goes
        /// into its own array slot, which keeps the order without locking. When forceHash is true
        /// the previous cache is ignored and every matching-size file is hashed.
        /// </summary>
        public async Task<List<PendingFile>> ScanAsync(PatchManifest manifest, IProgress<ProgressInfo> progress,
            CancellationToken token, bool forceHash = false)
        {
            string root = _config.ResolveGameRoot();
            // A null file list is treated as empty: the scan reports 0/0, saves an empty cache and
            // returns an empty list.
            List<PatchFile> files = manifest.Files ?? new List<PatchFile>();
            PendingFile[] pendingByIndex = new PendingFile[files.Count];
            VerificationCacheEntry[] verifiedByIndex = new VerificationCacheEntry[files.Count];
            // Loading the cache also sets _verificationCachePath, which the saves at the end of
            // this method and in DownloadAsync rely on.
            VerificationCache previousCache = LoadVerificationCache(root, manifest.Version);
            // Starts at -1 so that the first Interlocked.Increment hands out index 0.
            int nextIndex = -1;
            int completed = 0;
            long completedBytes = 0;
            // Negative sizes count as zero. Each file's size reaches completedBytes exactly once,
            // either chunk by chunk while it is hashed or in a single step once the file is
            // decided.
            long totalBytes = files.Sum(x => Math.Max(0L, x.Size));
            long lastProgressTicks = 0;
            progress.Report(new ProgressInfo
            {
                Message = "Checking local files 0/" + files.Count.ToString(CultureInfo.InvariantCulture),
                CompletedFiles = 0,
                TotalFiles = files.Count,
                CompletedBytes = 0,
                TotalBytes = totalBytes,
                IsScanning = true
            });

            // For example, 2 files start 2 workers, 100 files start 4, and 0 files start 1 worker
            // that returns at once.
            int workers = Math.Min(MaxParallelScans, Math.Max(1, files.Count));
            Task[] tasks = Enumerable.Range(0, workers).Select(worker => Task.Run(() =>
            {
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    // The atomic increment gives each worker a distinct index, so two workers
                    // never handle the same file.
                    int index = Interlocked.Increment(ref nextIndex);
                    if (index >= files.Count)
                        return;

                    PatchFile file = files[index];
                    // SafeCombine throws for an empty path or one that leaves the game root. That
                    // exception fails this worker, and Task.WhenAll rethrows it for the whole
                    // scan.
                    string destination = SafeCombine(root, file.Path);
                    bool upToDate = false;
                    long hashedBytes = 0;
                    FileInfo info = null;
                    if (File.Exists(destination))
                    {
                        info = new FileInfo(destination);
                        // These three settings files count as current whenever a non-empty copy
                        // exists, whatever its size or hash, so they are never queued for
                        // replacement.
                        if (IsPreservedInitialFile(file.Path) && info.Length > 0L)
                        {
                            upToDate = true;
                        }
                        else if (info.Length == file.Size)
                        {
                            // Reached only when the length equals the manifest size. A different
                            // length leaves upToDate false without any hashing.
                            VerificationCacheEntry cachedEntry;
                            // Hashing is skipped only when a record exists for the path, its size
                            // and last-write ticks match the file on disk, and its stored hash
                            // equals the manifest hash. A newly published hash therefore always
                            // triggers a rehash.
                            bool cacheMatches = !forceHash &&
                                previousCache.Files.TryGetValue(file.Path, out cachedEntry) &&
                                cachedEntry.Size == info.Length &&
                                cachedEntry.LastWriteUtcTicks == info.LastWriteTimeUtc.Ticks &&
                                string.Equals(cachedEntry.Sha256, file.Sha256,
                                    StringComparison.OrdinalIgnoreCase);

                            if (cacheMatches)
                            {
                                upToDate = true;
                            }
                            else
                            {
                                // Hashes on this worker thread. The callback feeds byte progress
                                // for each chunk; hashedBytes is local to this file, so a plain
                                // add is enough.
                                upToDate = string.Equals(HashFile(destination, token, read =>
                                {
                                    hashedBytes += read;
                                    long current = Interlocked.Add(ref completedBytes, read);
                                    TryReportScanProgress(progress, Volatile.Read(ref completed),
                                        files.Count, current, totalBytes, ref lastProgressTicks);
                                }), file.Sha256, StringComparison.OrdinalIgnoreCase);
                            }
                        }
                    }

                    // Credits whatever part of the manifest size was not hashed. For example, a 10
                    // MB file that was missing, the wrong size or a cache hit adds 10 MB here,
                    // while a fully hashed 10 MB file adds 0.
                    long unhashedBytes = Math.Max(0L, file.Size - hashedBytes);
                    if (unhashedBytes > 0L) Interlocked.Add(ref completedBytes, unhashedBytes);

                    if (upToDate)
                    {
                        // info is non-null here, because upToDate is only set for files that
                        // exist. The recorded size and write time are what the next scan compares
                        // against.
                        verifiedByIndex[index] = new VerificationCacheEntry
                        {
                            Size = info.Length,
                            LastWriteUtcTicks = info.LastWriteTimeUtc.Ticks,
                            Sha256 = file.Sha256
                        };
                    }
                    else
                        pendingByIndex[index] = new PendingFile { File = file, Destination = destination };

                    // The final file always reports. Otherwise a report is sent only after a full
                    // interval has passed, and only by the thread whose CompareExchange wins.
                    int done = Interlocked.Increment(ref completed);
                    long now = Stopwatch.GetTimestamp();
                    long previous = Interlocked.Read(ref lastProgressTicks);
                    if (done == files.Count || (now - previous >= ProgressIntervalTicks &&
                        Interlocked.CompareExchange(ref lastProgressTicks, now, previous) == previous))
                    {
                        ReportScanProgress(progress, done, files.Count,
                            Interlocked.Read(ref completedBytes), totalBytes);
                    }
                }
            }, token)).ToArray();

            // Rethrows the first worker failure, whether cancellation, a path error or an IO
            // error. In that case the cache is neither replaced nor saved.
            await Task.WhenAll(tasks).ConfigureAwait(false);

            // The new cache holds only the files verified in this scan. Files still pending are
            // added by DownloadAsync once each one is in place.
            var updatedCache = new VerificationCache
            {
                ManifestVersion = manifest.Version,
                Files = new Dictionary<string, VerificationCacheEntry>(StringComparer.OrdinalIgnoreCase)
            };
            for (int i = 0; i < files.Count; i++)
            {
                if (verifiedByIndex[i] != null)
                    updatedCache.Files[files[i].Path] = verifiedByIndex[i];
            }
            // Swapped under the lock because download tasks write to this reference.
            lock (_verificationCacheLock) _verificationCache = updatedCache;
            SaveVerificationCache();
            ReportScanProgress(progress, files.Count, files.Count, totalBytes, totalBytes);
            // Skipping null slots leaves the pending files in manifest order.
            return pendingByIndex.Where(x => x != null).ToList();
        }

        /// <summary>
        /// Exact, case-insensitive comparison against the manifest path string as it is written.
        /// </summary>
        private static bool IsPreservedInitialFile(string path)
        {
            return string.Equals(path, "system/User.ini", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(path, "system/Option.ini", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(path, "system/easylogin.ini", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Adds each file's full size, plus its compressed size when a gzip copy exists (the .gz
        /// and the decompressed temp file coexist during decompression), plus a fixed 256 MiB
        /// margin. For example, one 100 MiB file with a 40 MiB gzip copy needs 140 MiB + 256 MiB =
        /// 396 MiB.
        /// </summary>
        public long GetRequiredDiskSpace(List<PendingFile> pending)
        {
            return pending.Sum(x => Math.Max(0L, x.File.Size) + (x.File.HasGzip ? x.File.GzSize : 0L)) + 256L * 1024L * 1024L;
        }

        /// <summary>
        /// Downloads all pending files with at most six in flight. Each file is written to a temp
        /// path, verified, then moved over its destination and recorded in the verification cache.
        /// The cache is saved in the finally block even after failure or cancellation, so files
        /// already placed are not rehashed on the next scan.
        /// </summary>
        public async Task DownloadAsync(PatchManifest manifest, List<PendingFile> pending,
            IProgress<ProgressInfo> progress, CancellationToken token)
        {
            // Starts from each entry's DownloadSize and grows whenever a compressed download falls
            // back to the full file.
            long totalBytes = pending.Sum(x => x.File.DownloadSize);
            long completedBytes = 0;
            int completedFiles = 0;
            long lastProgressTicks = 0;
            SpeedMeter speed = new SpeedMeter();
            SemaphoreSlim gate = new SemaphoreSlim(MaxParallelDownloads,
                MaxParallelDownloads);

            try
            {
                // Every file task starts at once and waits on the gate. Task.WhenAll waits for all
                // of them before rethrowing, so one failed file does not stop the others.
                await Task.WhenAll(pending.Select(async pendingFile =>
            {
                await gate.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    token.ThrowIfCancellationRequested();
                    PatchFile file = pendingFile.File;
                    Directory.CreateDirectory(Path.GetDirectoryName(pendingFile.Destination));
                    // Putting the first 12 characters of the expected hash into the temp name
                    // means partial data downloaded for a different expected content is never
                    // resumed. For example, hash "ABC123DEF4567..." gives
                    // "<dest>.abc123def456.launcher-download".
                    string uniqueSuffix = string.IsNullOrWhiteSpace(file.Sha256)
                        ? "file"
                        : file.Sha256.Substring(0, Math.Min(12, file.Sha256.Length)).ToLowerInvariant();
                    string temp = pendingFile.Destination + "." + uniqueSuffix + ".launcher-download";
                    // Removes an older temp file that was named without the hash suffix.
                    string staleTemp = pendingFile.Destination + ".launcher-download";
                    if (File.Exists(staleTemp)) File.Delete(staleTemp);

                    // Also receives negative amounts when a download restarts or fails
                    // verification, so completedBytes can go down. Reports are throttled in the
                    // same way as during the scan.
                    Action<long> onBytes = read =>
                    {
                        long current = Interlocked.Add(ref completedBytes, read);
                        speed.Add(read);
                        long now = Stopwatch.GetTimestamp();
                        long previous = Interlocked.Read(ref lastProgressTicks);
                        if (now - previous >= ProgressIntervalTicks &&
                            Interlocked.CompareExchange(ref lastProgressTicks, now, previous) == previous)
                        {
                            ReportDownloadProgress(progress, "Downloading " + file.Path, current,
                                Interlocked.Read(ref totalBytes), Volatile.Read(ref completedFiles),
                                pending.Count, speed.BytesPerSecond);
                        }
                    };
                    // Notices bypass the throttle, so retry and fallback messages always reach the
                    // UI.
                    Action<string> onNotice = message =>
                    {
                        ReportDownloadProgress(progress, message,
                            Interlocked.Read(ref completedBytes), Interlocked.Read(ref totalBytes),
                            Volatile.Read(ref completedFiles), pending.Count, speed.BytesPerSecond);
                    };

                    bool downloadedGzip = false;
                    // The compressed copy is tried first. Its bytes count toward progress, and the
                    // decompressed result must match the full-file hash.
                    if (file.HasGzip)
                    {
                        string gzTemp = temp + ".gz";
                        try
                        {
                            await DownloadVerifiedAsync(ResolveGzipSources(manifest, file),
                                file.Path, file.GzSize, file.GzSha256, gzTemp, onBytes, onNotice, token)
                                .ConfigureAwait(false);
                            // Decompression runs on the thread pool so that this async flow is not
                            // blocked by synchronous IO.
                            await Task.Run(() => Decompress(gzTemp, temp, token), token)
                                .ConfigureAwait(false);
                            string actual = await HashFileAsync(temp, token).ConfigureAwait(false);
                            if (!string.Equals(actual, file.Sha256, StringComparison.OrdinalIgnoreCase))
                                throw new InvalidDataException("Integrity check failed for " + file.Path);
                            downloadedGzip = true;
                            TryDelete(gzTemp);
                        }
                        catch (Exception)
                        {
                            // Cancellation propagates. Any other failure, including
                            // ResolveGzipSources finding no source, deletes both temp files and
                            // falls back to the uncompressed download.
                            if (token.IsCancellationRequested) throw;
                            TryDelete(gzTemp);
                            TryDelete(temp);
                            // Adds the full size to the total, because the full file's bytes will
                            // be counted on top of whatever the compressed attempt already added.
                            Interlocked.Add(ref totalBytes, Math.Max(0L, file.Size));
                            onNotice("Compressed copy unavailable for " + file.Path + " · downloading the full file");
                        }
                    }

                    if (!downloadedGzip)
                    {
                        await DownloadVerifiedAsync(ResolveFileSources(manifest, file), file.Path,
                            file.Size, file.Sha256, temp, onBytes, onNotice, token).ConfigureAwait(false);
                    }

                    // Deletes the old file first because File.Move fails when the target exists,
                    // so the destination is briefly absent between the two calls.
                    if (File.Exists(pendingFile.Destination)) File.Delete(pendingFile.Destination);
                    File.Move(temp, pendingFile.Destination);

                    // Records the new file's actual size and write time, so the next scan can
                    // match it without hashing.
                    FileInfo downloadedInfo = new FileInfo(pendingFile.Destination);
                    lock (_verificationCacheLock)
                    {
                        // The cache is null when no scan has run on this instance, and nothing is
                        // recorded then.
                        if (_verificationCache != null && _verificationCache.Files != null)
                        {
                            _verificationCache.Files[file.Path] = new VerificationCacheEntry
                            {
                                Size = downloadedInfo.Length,
                                LastWriteUtcTicks = downloadedInfo.LastWriteTimeUtc.Ticks,
                                Sha256 = file.Sha256
                            };
                        }
                    }

                    // completedFiles counts only files moved into place; failed files never
                    // increment it.
                    int done = Interlocked.Increment(ref completedFiles);
                    ReportDownloadProgress(progress, "Downloading " + file.Path,
                        Interlocked.Read(ref completedBytes), Interlocked.Read(ref totalBytes), done,
                        pending.Count, speed.BytesPerSecond);
                }
                finally { gate.Release(); }
            })).ConfigureAwait(false);
            }
            finally
            {
                // Runs on success, failure and cancellation alike, so every file placed before an
                // error is remembered.
                SaveVerificationCache();
                gate.Dispose();
            }
        }

        /// <summary>
        /// Streams the gzip data into the destination chunk by chunk. FileMode.Create overwrites
        /// any leftover output, and cancellation is checked after each decompressed chunk.
        /// </summary>
        private static void Decompress(string source, string destination, CancellationToken token)
        {
            using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read,
                FileShare.Read, DownloadBufferSize, FileOptions.SequentialScan))
            using (GZipStream decompression = new GZipStream(input, CompressionMode.Decompress))
            using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write,
                FileShare.None, DownloadBufferSize))
            {
                byte[] buffer = new byte[DownloadBufferSize];
                int read;
                while ((read = decompression.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, read);
                }
            }
        }

        /// <summary>
        /// Best-effort cleanup: errors are swallowed so that cleanup never hides the original
        /// failure.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }

        /// <summary>
        /// Makes up to DownloadAttempts attempts, at least one, cycling through sources, and
        /// returns only once the temp file's SHA-256 matches. A partial temp file left by an
        /// earlier attempt or run is resumed rather than discarded.
        /// </summary>
        public async Task DownloadVerifiedAsync(List<string> sources, string displayName,
            long expectedSize, string expectedSha256, string temp, Action<long> onBytes,
            Action<string> onNotice, CancellationToken token)
        {
            // Bytes this call has reported to onBytes. Each adjustment below keeps the shared
            // progress equal to what is actually on disk.
            long counted = 0L;
            Action<int> onRead = read =>
            {
                counted += read;
                onBytes(read);
            };
            // Called when a transfer restarts from zero; it retracts everything this call has
            // reported. The boolean argument is not used.
            Action<bool> restart = restarted =>
            {
                onBytes(-counted);
                counted = 0L;
            };
            int maxAttempts = Math.Max(1, _config.DownloadAttempts);
            Exception lastError = null;

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                token.ThrowIfCancellationRequested();
                int backoffSeconds = 0;
                // Sources rotate by attempt number. For example, 3 sources and 5 attempts try s0,
                // s1, s2, s0, s1.
                string source = sources[(attempt - 1) % sources.Count];
                try
                {
                    // A temp file longer than the expected size cannot be a valid prefix, so it is
                    // deleted and the transfer starts from zero.
                    long existing = File.Exists(temp) ? new FileInfo(temp).Length : 0L;
                    if (expectedSize > 0L && existing > expectedSize)
                    {
                        File.Delete(temp);
                        existing = 0L;
                    }
                    // Brings progress in line with the file on disk. For example, if 30 MB are
                    // left from an earlier run and counted is 0, then 30 MB are added.
                    if (existing != counted)
                    {
                        onBytes(existing - counted);
                        counted = existing;
                    }
                    // A temp file that is already full size skips the network and goes straight to
                    // hashing. An unknown size (zero or less) always requests the rest from the
                    // current offset.
                    if (expectedSize <= 0L || existing < expectedSize)
                    {
                        await DownloadSourceAsync(source, temp, existing, onRead, restart, token)
                            .ConfigureAwait(false);
                    }

                    // Every attempt ends in a hash check. On a mismatch the file is deleted and
                    // its bytes retracted, so the next attempt starts clean.
                    string actual = await HashFileAsync(temp, token).ConfigureAwait(false);
                    if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(temp);
                        onBytes(-counted);
                        counted = 0L;
                        throw new InvalidDataException("Integrity check failed for " + displayName);
                    }
                    return;
                }
                catch (Exception ex)
                {
                    // Cancellation propagates at once without further attempts or backoff.
                    if (token.IsCancellationRequested) throw;
                    lastError = ex;
                    if (attempt >= maxAttempts) break;
                    // Backoff doubles with each attempt, capped at 10 seconds: attempt 1 waits 2
                    // s, 2 waits 4 s, 3 waits 8 s, and 4 or later waits 10 s.
                    backoffSeconds = Math.Min(10, 1 << Math.Min(attempt, 4));
                    onNotice("Connection problem on " + displayName + " · retrying in " +
                        backoffSeconds + "s (" + (attempt + 1) + "/" + maxAttempts + ")");
                }
                // The wait is cancellable. It is skipped after a success, because that returns,
                // and after the final attempt, because that breaks out of the loop.
                if (backoffSeconds > 0)
                    await Task.Delay(TimeSpan.FromSeconds(backoffSeconds), token).ConfigureAwait(false);
            }
            // The last recorded failure becomes the inner exception.
            throw new IOException("Could not download " + displayName + " after " + maxAttempts +
                " attempts.", lastError);
        }

        /// <summary>
        /// Writes one source to the destination, appending from offset when the server honours a
        /// range request. A source that is not an http or https URI is copied as a local file,
        /// always from the start.
        /// </summary>
        private async Task DownloadSourceAsync(string source, string destination, long offset,
            Action<int> onBytesRead, Action<bool> onRestart, CancellationToken token)
        {
            Uri remoteUri;
            if (!Uri.TryCreate(source, UriKind.Absolute, out remoteUri) ||
                (remoteUri.Scheme != Uri.UriSchemeHttp && remoteUri.Scheme != Uri.UriSchemeHttps))
            {
                using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read,
                    FileShare.Read, DownloadBufferSize, true))
                using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write,
                    FileShare.None, DownloadBufferSize, true))
                {
                    // A local copy always rewrites the file from zero, so any resumed bytes are
                    // retracted first.
                    if (offset > 0L) onRestart(true);
                    byte[] buffer = new byte[DownloadBufferSize];
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)
                        .ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                        onBytesRead(read);
                    }
                }
                return;
            }

            // The stall window is at least 5 seconds, expressed in Stopwatch ticks.
            long stallTicks = Stopwatch.Frequency * Math.Max(5, _config.StallTimeoutSeconds);
            // The time spent waiting for response headers also counts toward the stall window.
            long lastActivity = Stopwatch.GetTimestamp();
            using (CancellationTokenSource stall = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (Timer timer = new Timer(state =>
            {
                // Checked once per second. When no bytes have arrived within the window, the
                // linked token is cancelled, which aborts the pending send or read.
                if (Stopwatch.GetTimestamp() - Interlocked.Read(ref lastActivity) > stallTicks)
                {
                    // The callback can race with disposal of the token source at the end of the
                    // using block, so ObjectDisposedException is ignored.
                    try { stall.Cancel(); }
                    catch (ObjectDisposedException) { }
                }
            }, null, 1000, 1000))
            {
                try
                {
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, remoteUri))
                    {
                        // Sends "Range: bytes=offset-" to ask for the rest of the file.
                        if (offset > 0L) request.Headers.Range = new RangeHeaderValue(offset, null);
                        using (HttpResponseMessage response = await _downloadHttp.SendAsync(
                            request, HttpCompletionOption.ResponseHeadersRead,
                            stall.Token).ConfigureAwait(false))
                        {
                            // The server rejected the resume, so the partial file is deleted and
                            // its bytes retracted. The exception makes the retry loop start over
                            // from zero.
                            if (offset > 0L &&
                                response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                            {
                                File.Delete(destination);
                                onRestart(true);
                                throw new IOException("The server rejected the resume request.");
                            }

                            response.EnsureSuccessStatusCode();
                            // Bytes are appended only on 206 Partial Content. A plain 200 means
                            // the whole body is coming, so the file is recreated and earlier bytes
                            // are retracted.
                            bool append = offset > 0L &&
                                response.StatusCode == HttpStatusCode.PartialContent;
                            if (offset > 0L && !append) onRestart(true);

                            using (Stream input = await response.Content.ReadAsStreamAsync()
                                .ConfigureAwait(false))
                            using (FileStream output = new FileStream(destination,
                                append ? FileMode.Append : FileMode.Create, FileAccess.Write,
                                FileShare.None, DownloadBufferSize, true))
                            {
                                byte[] buffer = new byte[DownloadBufferSize];
                                // Resets the activity time once the body stream is open, so the
                                // stall window now measures the gaps between chunks.
                                Interlocked.Exchange(ref lastActivity, Stopwatch.GetTimestamp());
                                int read;
                                while ((read = await input.ReadAsync(buffer, 0, buffer.Length,
                                    stall.Token).ConfigureAwait(false)) > 0)
                                {
                                    Interlocked.Exchange(ref lastActivity, Stopwatch.GetTimestamp());
                                    await output.WriteAsync(buffer, 0, read, stall.Token).ConfigureAwait(false);
                                    onBytesRead(read);
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation by the caller propagates unchanged. A stall-triggered
                    // cancellation becomes a TimeoutException, which the retry loop treats like
                    // any other failure.
                    if (token.IsCancellationRequested) throw;
                    throw new TimeoutException("The download stalled for " + _config.StallTimeoutSeconds + " seconds.");
                }
            }
        }

        /// <summary>
        /// The remaining time is reported only above 1 KiB/s and is -1 otherwise. For example, 50
        /// MB remaining at 5 MB/s gives 10 seconds.
        /// </summary>
        private static void ReportDownloadProgress(IProgress<ProgressInfo> progress, string message,
            long completedBytes, long totalBytes, int completedFiles, int totalFiles, double bytesPerSecond)
        {
            long remaining = Math.Max(0L, totalBytes - completedBytes);
            progress.Report(new ProgressInfo
            {
                Message = message,
                CompletedBytes = completedBytes,
                TotalBytes = totalBytes,
                CompletedFiles = completedFiles,
                TotalFiles = totalFiles,
                BytesPerSecond = bytesPerSecond,
                SecondsRemaining = bytesPerSecond > 1024.0 ? remaining / bytesPerSecond : -1.0
            });
        }

        /// <summary>
        /// Throttles reports from hashing callbacks. It shares lastProgressTicks with ScanAsync by
        /// reference, so all workers together send at most one report per interval.
        /// </summary>
        private static void TryReportScanProgress(IProgress<ProgressInfo> progress, int completedFiles,
            int totalFiles, long completedBytes, long totalBytes, ref long lastProgressTicks)
        {
            long now = Stopwatch.GetTimestamp();
            long previous = Interlocked.Read(ref lastProgressTicks);
            if (now - previous >= ProgressIntervalTicks &&
                Interlocked.CompareExchange(ref lastProgressTicks, now, previous) == previous)
            {
                ReportScanProgress(progress, completedFiles, totalFiles, completedBytes, totalBytes);
            }
        }

        private static void ReportScanProgress(IProgress<ProgressInfo> progress, int completedFiles, int totalFiles,
            long completedBytes, long totalBytes)
        {
            progress.Report(new ProgressInfo
            {
                Message = "Checking local files " + completedFiles.ToString(CultureInfo.InvariantCulture) +
                    "/" + totalFiles.ToString(CultureInfo.InvariantCulture),
                CompletedBytes = completedBytes,
                TotalBytes = totalBytes,
                CompletedFiles = completedFiles,
                TotalFiles = totalFiles,
                IsScanning = true
            });
        }

        /// <summary>
        /// Returns the verified cache for the same game directory and manifest. A new
        /// patch version invalidates it by design, forcing the launcher to re-verify the
        /// newly published files even if their timestamps look unchanged.
        /// </summary>
        private VerificationCache LoadVerificationCache(string root, string manifestVersion)
        {
            // Sets the save path even when loading fails, so the rebuilt cache is still written
            // afterwards.
            _verificationCachePath = GetVerificationCachePath(root);
            try
            {
                if (File.Exists(_verificationCachePath))
                {
                    VerificationCache cache = new JavaScriptSerializer
                    {
                        MaxJsonLength = int.MaxValue
                    }.Deserialize<VerificationCache>(File.ReadAllText(_verificationCachePath,
                        Encoding.UTF8));
                    // The version comparison is ordinal and case-sensitive. Any mismatch,
                    // including a null version, discards the stored records.
                    if (cache != null && string.Equals(cache.ManifestVersion, manifestVersion,
                        StringComparison.Ordinal) && cache.Files != null)
                    {
                        // Rebuilds the dictionary with a case-insensitive comparer, because the
                        // deserialized one uses the default comparer and path lookups in ScanAsync
                        // must ignore case.
                        cache.Files = new Dictionary<string, VerificationCacheEntry>(cache.Files,
                            StringComparer.OrdinalIgnoreCase);
                        return cache;
                    }
                }
            }
            catch
            {
                // A damaged cache only disables the optimisation. The normal SHA-256 path
                // remains fully authoritative and the cache is rewritten afterwards.
            }

            // Returns an empty cache when the file is missing, damaged or from another version, so
            // every matching-size file is hashed.
            return new VerificationCache
            {
                ManifestVersion = manifestVersion,
                Files = new Dictionary<string, VerificationCacheEntry>(StringComparer.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// Names the cache file after the first 16 hex characters of the SHA-256 of the upper-cased
        /// full root path. Each game directory gets its own file, and different casings of the same
        /// path share one.
        /// </summary>
        private static string GetVerificationCachePath(string root)
        {
            byte[] id = Encoding.UTF8.GetBytes(Path.GetFullPath(root).ToUpperInvariant());
            string hash;
            using (SHA256 sha = SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(id)).Replace("-", string.Empty)
                    .Substring(0, 16);
            string folder = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "RenriZa", "Launcher");
            return Path.Combine(folder, "verification-" + hash + ".json");
        }

        private void SaveVerificationCache()
        {
            VerificationCache cache;
            lock (_verificationCacheLock)
            {
                // Only the reference is read under the lock; serialization runs after the lock is
                // released.
                if (_verificationCache == null || string.IsNullOrWhiteSpace(_verificationCachePath)) return;
                cache = _verificationCache;
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_verificationCachePath));
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                // Writes to a temp file first, then replaces the cache file with it, so a failed
                // write leaves the previous cache file in place.
                string tempPath = _verificationCachePath + ".tmp";
                File.WriteAllText(tempPath, serializer.Serialize(cache), new UTF8Encoding(false));
                if (File.Exists(_verificationCachePath)) File.Delete(_verificationCachePath);
                File.Move(tempPath, _verificationCachePath);
            }
            catch
            {
                // Cache persistence should never disturb a successful update.
            }
        }


        /// <summary>
        /// When the entry has its own Url, that is the only source. Otherwise the BaseUrl-derived
        /// source comes first, followed by each http or https mirror joined with the entry's
        /// relative path, with duplicates dropped case-insensitively.
        /// </summary>
        private List<string> ResolveFileSources(PatchManifest manifest, PatchFile file)
        {
            List<string> sources = new List<string> { ResolveFileSource(manifest, file) };
            if (!string.IsNullOrWhiteSpace(file.Url)) return sources;

            // Converts backslashes to slashes and drops leading slashes, so "\data\a.pak" becomes
            // "data/a.pak".
            string relative = file.Path.Replace('\\', '/').TrimStart('/');
            foreach (string mirror in _config.MirrorBaseUrls)
            {
                if (string.IsNullOrWhiteSpace(mirror)) continue;
                Uri uri;
                if (!Uri.TryCreate(mirror.Trim(), UriKind.Absolute, out uri)) continue;
                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) continue;
                string candidate = uri.ToString().TrimEnd('/') + "/" + relative;
                if (!sources.Contains(candidate, StringComparer.OrdinalIgnoreCase)) sources.Add(candidate);
            }
            return sources;
        }

        /// <summary>
        /// Compressed copies are named by content, "gz/&lt;lowercase sha256&gt;.gz", under BaseUrl
        /// and every mirror. Only http or https bases are used. An empty result throws, and
        /// DownloadAsync handles that by falling back to the full file.
        /// </summary>
        private List<string> ResolveGzipSources(PatchManifest manifest, PatchFile file)
        {
            string relative = "gz/" + file.Sha256.ToLowerInvariant() + ".gz";
            List<string> sources = new List<string>();
            var bases = new List<string> { manifest.BaseUrl };
            bases.AddRange(_config.MirrorBaseUrls);
            foreach (string raw in bases)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                Uri uri;
                if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out uri)) continue;
                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) continue;
                string candidate = uri.ToString().TrimEnd('/') + "/" + relative;
                if (!sources.Contains(candidate, StringComparer.OrdinalIgnoreCase)) sources.Add(candidate);
            }
            if (sources.Count == 0)
                throw new InvalidDataException("No compressed source for " + file.Path);
            return sources;
        }

        /// <summary>
        /// Best-effort metadata probe. Returns null when no source provides a usable
        /// document.
        /// </summary>
        public async Task<LauncherInfo> LoadLauncherInfoAsync(CancellationToken token)
        {
            // Sources are tried in order. Unlike the manifest, any absolute URI is sent through
            // HttpClient, and relative strings are skipped.
            foreach (string raw in _config.LauncherInfoUrls.Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                try
                {
                    Uri uri;
                    string json;
                    if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out uri))
                        continue;

                    UriBuilder builder = new UriBuilder(uri);
                    string existing = builder.Query.TrimStart('?');
                    string stamp = "launcher_ts=" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
                    // The same cache-busting query stamp as for the manifest: it is appended to an
                    // existing query or becomes the whole query.
                    builder.Query = string.IsNullOrWhiteSpace(existing) ? stamp : existing + "&" + stamp;
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, builder.Uri))
                    {
                        request.Headers.CacheControl = new CacheControlHeaderValue
                        {
                            NoCache = true,
                            NoStore = true
                        };
                        using (HttpResponseMessage response = await _manifestHttp
                            .SendAsync(request, HttpCompletionOption.ResponseContentRead, token)
                            .ConfigureAwait(false))
                        {
                            response.EnsureSuccessStatusCode();
                            json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        }
                    }

                    // Uses the serializer's default length limit. A null result moves on to the
                    // next source.
                    LauncherInfo info = new JavaScriptSerializer().Deserialize<LauncherInfo>(json);
                    if (info != null) return info;
                }
                catch
                {
                    // Every error except cancellation is swallowed, so a broken source only moves
                    // on to the next one.
                    if (token.IsCancellationRequested) throw;
                }
            }
            return null;
        }

        private static string ResolveFileSource(PatchManifest manifest, PatchFile file)
        {
            if (!string.IsNullOrWhiteSpace(file.Url))
                return file.Url;

            string relative = file.Path.Replace('\\', '/').TrimStart('/');
            Uri baseUri;
            if (Uri.TryCreate(manifest.BaseUrl, UriKind.Absolute, out baseUri))
            {
                if (baseUri.Scheme == Uri.UriSchemeHttp || baseUri.Scheme == Uri.UriSchemeHttps)
                    return new Uri(baseUri.ToString().TrimEnd('/') + "/" + relative).ToString();
            }

            string baseDirectory = Path.IsPathRooted(manifest.BaseUrl)
                ? manifest.BaseUrl
                : Path.Combine(LauncherConfig.BaseDirectory, manifest.BaseUrl ?? string.Empty);
            return Path.Combine(baseDirectory, file.Path.Replace('/', Path.DirectorySeparatorChar));
        }

        private static string SafeCombine(string root, string relative)
        {
            if (string.IsNullOrWhiteSpace(relative))
                throw new InvalidDataException("The manifest contains an empty path.");

            // The root gets a trailing separator so that the prefix check cannot accept a sibling
            // folder. For example, root "C:\Game" must not match "C:\Game2\x".
            string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." segments before the check, so "../x" resolves to a path
            // outside the root and is rejected.
            string combined = Path.GetFullPath(Path.Combine(fullRoot,
                relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!combined.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Path outside the game directory: " + relative);
            return combined;
        }

        private static Task<string> HashFileAsync(string path, CancellationToken token)
        {
            return Task.Run(() => HashFile(path, token), token);
        }

        /// <summary>
        /// Returns the SHA-256 as upper-case hex without dashes; every comparison in this class
        /// ignores case. An empty file yields the hash of empty input. Cancellation is checked
        /// after each 1 MiB read, and onBytesRead receives each chunk's length.
        /// </summary>
        private static string HashFile(string path, CancellationToken token, Action<int> onBytesRead = null)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read, HashBufferSize, FileOptions.SequentialScan))
            {
                byte[] buffer = new byte[HashBufferSize];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, read, buffer, 0);
                    if (onBytesRead != null) onBytesRead(read);
                }
                // Finalizes the hash with an empty block so that sha.Hash holds the digest of all
                // the chunks.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", string.Empty);
            }
        }

        public void Dispose()
        {
            _manifestHttp.Dispose();
            _downloadHttp.Dispose();
        }
    }
}
