using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace DorlaRex.Tests
{
    public class GameUpdaterTests
    {
        internal static readonly byte[] Ini = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("[Engine]\nSpeed=1\n", 300)));
        internal static readonly byte[] Map = Encoding.ASCII.GetBytes("map 17_22");
        private static readonly byte[] Music = Encoding.ASCII.GetBytes("theme music");

        private sealed class Reports : IProgress<ProgressInfo>
        {
            public readonly List<ProgressInfo> All = new List<ProgressInfo>();
            public void Report(ProgressInfo value) { lock (All) All.Add(value); }
        }

        private static string[] Scan(GameUpdater updater, PatchManifest manifest, bool forceHash)
        {
            return updater.ScanAsync(manifest, new Reports(), CancellationToken.None, forceHash).Result
                .Select(x => x.File.Path).OrderBy(x => x).ToArray();
        }

        private static void Write(string root, string path, string text)
        {
            string full = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
        }

        private static PatchFile Entry(string path, string text)
        {
            return TestServer.Entry(path, Encoding.ASCII.GetBytes(text), false);
        }

        [Fact]
        public void Manifest_LoadsFromAPathOrOverHttp_AndFailsWhenNoSourceAnswers()
        {
            using (var server = new TestServer())
            {
                server.AddManifest("7", TestServer.Entry("system/l2.ini", Ini, true));
                string local = Path.Combine(TestSupport.TempFolder(), "manifest.json");
                File.WriteAllBytes(local, server.Files["manifest.json"]);
                var config = new LauncherConfig { ManifestUrls = new[] { server.Url + "missing.json", local } };
                using (var updater = new GameUpdater(config))
                {
                    Assert.Equal("7", updater.LoadManifestAsync(CancellationToken.None).Result.Version);

                    config.ManifestUrls = new[] { server.Url + "manifest.json" };
                    PatchFile file = updater.LoadManifestAsync(CancellationToken.None).Result.Files.Single();
                    Assert.Equal(Ini.Length, file.Size);
                    Assert.True(file.HasGzip);

                    config.ManifestUrls = new[] { server.Url + "missing.json" };
                    var error = Assert.Throws<AggregateException>(() => updater.LoadManifestAsync(CancellationToken.None).Wait());
                    Assert.Equal("No update source responded.", error.InnerException.Message);
                }
            }
        }

        [Fact]
        public void Scan_FindsMissingAndChangedFiles_KeepsUserSettings_AndTrustsTheVerificationCache()
        {
            string root = TestSupport.TempFolder();
            Write(root, "a.dat", "alpha");
            Write(root, "b.dat", "brav");
            Write(root, "c.dat", "charlIE");
            Write(root, "system/User.ini", "the player's own settings");
            var manifest = new PatchManifest
            {
                Version = "1",
                Files = new List<PatchFile>
                {
                    Entry("a.dat", "alpha"), Entry("b.dat", "bravo"), Entry("c.dat", "charlie"),
                    Entry("d.dat", "delta"), Entry("system/User.ini", "defaults")
                }
            };
            string path = Path.Combine(root, "a.dat");
            DateTime written = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(path, written);
            using (var updater = new GameUpdater(new LauncherConfig { GameDirectory = root }))
            {
                Assert.Equal(new[] { "b.dat", "c.dat", "d.dat" }, Scan(updater, manifest, true));

                // A change that keeps size and time is seen by a forced scan only: the cache vouches for a.dat.
                File.WriteAllText(path, "ALPHA");
                File.SetLastWriteTimeUtc(path, written);
                Assert.Equal(new[] { "b.dat", "c.dat", "d.dat" }, Scan(updater, manifest, false));
                Assert.Equal(new[] { "a.dat", "b.dat", "c.dat", "d.dat" }, Scan(updater, manifest, true));

                manifest.Files.Add(Entry("../outside.dat", "x"));
                var error = Assert.Throws<AggregateException>(() => Scan(updater, manifest, true));
                Assert.StartsWith("Path outside the game directory", error.InnerException.Message);
            }
        }

        [Fact]
        public void Download_TakesGzipCopies_FallsBackToTheFullFile_AndToMirrors()
        {
            using (var server = new TestServer())
            using (var mirror = new TestServer())
            {
                server.Add("system/l2.ini", Ini);
                server.AddGzip(Ini);
                server.Add("maps/17_22.map", Map);
                mirror.Add("music/theme.ogg", Music);
                var manifest = new PatchManifest
                {
                    Version = "7",
                    BaseUrl = server.Url,
                    Files = new List<PatchFile>
                    {
                        TestServer.Entry("system/l2.ini", Ini, true),
                        TestServer.Entry("maps/17_22.map", Map, true),
                        TestServer.Entry("music/theme.ogg", Music, false)
                    }
                };
                string root = TestSupport.TempFolder();
                var config = new LauncherConfig { GameDirectory = root, MirrorBaseUrls = new[] { mirror.Url }, DownloadAttempts = 2 };
                using (var updater = new GameUpdater(config))
                {
                    var pending = updater.ScanAsync(manifest, new Reports(), CancellationToken.None).Result;
                    var reports = new Reports();
                    updater.DownloadAsync(manifest, pending, reports, CancellationToken.None).Wait();

                    Assert.Equal(Ini, File.ReadAllBytes(Path.Combine(root, "system", "l2.ini")));
                    Assert.Equal(Map, File.ReadAllBytes(Path.Combine(root, "maps", "17_22.map")));
                    Assert.Equal(Music, File.ReadAllBytes(Path.Combine(root, "music", "theme.ogg")));
                    Assert.Contains("gz/" + TestServer.Sha(Ini).ToLowerInvariant() + ".gz", server.Log);
                    Assert.DoesNotContain("system/l2.ini", server.Log);
                    Assert.Contains("maps/17_22.map", server.Log);
                    Assert.Contains("music/theme.ogg", mirror.Log);
                    ProgressInfo done = reports.All.Single(x => x.CompletedFiles == 3);
                    Assert.Equal(TestServer.Gzip(Ini).Length + Map.Length + Music.Length, done.CompletedBytes);
                    Assert.True(done.BytesPerSecond > 0);
                    Assert.Empty(Scan(updater, manifest, false));
                }
            }
        }
    }
}
