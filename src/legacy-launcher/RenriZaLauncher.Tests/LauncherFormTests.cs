using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static DorlaRex.Tests.TestSupport;

namespace DorlaRex.Tests
{
    public class LauncherFormTests
    {
        private static readonly byte[] Ini = GameUpdaterTests.Ini;
        private static readonly byte[] Map = GameUpdaterTests.Map;

        private static string[] Texts(Control panel)
        {
            return panel.Controls.Cast<Control>().Select(x => x.Text).ToArray();
        }

        private static void WriteScript(string path, string body)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }

        private static void FullCheck(LauncherForm form)
        {
            Click(Find<GoldButton>(form, "FULL CHECK"));
            Until(() => !Field<bool>(form, "_busy"));
        }

        [Fact]
        public void Window_OpensReady_WithServersNotConfigured()
        {
            using (var form = new LauncherForm(new LauncherConfig()))
            {
                form.Show();
                Until(() => Status(form).StartsWith("Launcher ready"));
                Assert.Equal("Launcher ready · use FULL CHECK if you need to verify the client.", Status(form));
                Assert.True(form.Visible);
                Assert.Equal("NOT CONFIGURED", Field<ServerStatusCard>(form, "_loginCard").Text);
                Assert.NotNull(Find<Label>(form, "Launcher v1.2.0"));
            }
        }

        [Fact]
        public void Window_Minimizes_Drags_AndCloses()
        {
            var form = new LauncherForm(new LauncherConfig());
            bool closed = false;
            form.FormClosed += (s, e) => closed = true;
            Click(Find<FlatLabelButton>(form, "—"));
            Assert.Equal(FormWindowState.Minimized, form.WindowState);
            form.WindowState = FormWindowState.Normal;

            Point start = form.Location;
            Call(form, "BeginDrag", form, new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
            Call(form, "ContinueDrag", form, new MouseEventArgs(MouseButtons.Left, 0, 40, 25, 0));
            Call(form, "EndDrag", form, new MouseEventArgs(MouseButtons.Left, 0, 40, 25, 0));
            Call(form, "ContinueDrag", form, new MouseEventArgs(MouseButtons.None, 0, 90, 90, 0));
            Assert.Equal(new Point(start.X + 30, start.Y + 15), form.Location);

            form.Show();
            Until(() => Status(form).StartsWith("Launcher ready"));
            Click(Find<FlatLabelButton>(form, "×"));
            Until(() => closed);
        }

        [Fact]
        public void RatesPanel_ShowsTheDefaultsOrTheFirstEightConfiguredRates()
        {
            using (var form = new LauncherForm(new LauncherConfig()))
                Assert.Equal(new[] { "RATES", "EXP", "x3", "SP", "x3" }, Texts(Field<Panel>(form, "_ratesPanel")).Take(5));

            var rates = Enumerable.Range(1, 9).Select(i => new RateEntry { Name = "Rate" + i, Value = "x" + i }).ToList();
            using (var form = new LauncherForm(new LauncherConfig { Rates = rates }))
            {
                string[] shown = Texts(Field<Panel>(form, "_ratesPanel"));
                Assert.Equal(17, shown.Length);
                Assert.Equal("x8", shown.Last());
            }
        }

        [Fact]
        public void ServerClock_ShowsTheServersTimeAndZone()
        {
            using (var form = new LauncherForm(new LauncherConfig { ServerUtcOffsetMinutes = 330 }))
            {
                DateTime expected = DateTime.UtcNow.AddMinutes(330);
                DateTime shown = DateTime.ParseExact(Field<Label>(form, "_serverClock").Text, "HH:mm:ss", null);
                Assert.True(Math.Abs((shown.TimeOfDay - expected.TimeOfDay).TotalSeconds) < 3);
                Assert.EndsWith(" · GMT+5:30", Field<Label>(form, "_serverDate").Text);
            }
        }

        [Fact]
        public void LauncherInfo_BringsRatesServerTimeAndLinks()
        {
            using (var server = new TestServer())
            {
                server.Add("info.json", Encoding.UTF8.GetBytes("{\"Version\":\"1.0.0\",\"WebsiteUrl\":\"http://127.0.0.1/site\"," +
                    "\"Rates\":[{\"Name\":\"EXP\",\"Value\":\"x10\"}],\"ServerUtcOffsetMinutes\":120,\"ServerTimeLabel\":\"Aden time\"}"));
                var config = new LauncherConfig { LauncherInfoUrls = new[] { server.Url + "missing.json", server.Url + "info.json" } };
                using (var form = new LauncherForm(config))
                {
                    Pump((Task<bool>)Call(form, "CheckLauncherAsync"));
                    Assert.Equal(new[] { "RATES", "EXP", "x10" }, Texts(Field<Panel>(form, "_ratesPanel")));
                    Assert.EndsWith(" · Aden time", Field<Label>(form, "_serverDate").Text);
                    Assert.Equal(120, Field<int>(form, "_serverOffsetMinutes"));
                    Assert.Equal("http://127.0.0.1/site", Field<string>(form, "_websiteUrl"));
                }
            }
        }

        [Fact]
        public void ServerStatus_ShowsOnlineWithLatencyOrOffline()
        {
            var login = new TcpListener(IPAddress.Loopback, 0);
            login.Start();
            try
            {
                var config = new LauncherConfig { ServerHost = "127.0.0.1", ServerPort = ((IPEndPoint)login.LocalEndpoint).Port, GamePort = TestServer.FreePort() };
                using (var form = new LauncherForm(config))
                {
                    Pump((Task)Call(form, "UpdateServerStatusAsync"));
                    Assert.Matches("^ONLINE · [0-9]+ ms$", Field<ServerStatusCard>(form, "_loginCard").Text);
                    Assert.Equal("OFFLINE", Field<ServerStatusCard>(form, "_gameCard").Text);
                }
            }
            finally { login.Stop(); }
        }

        [Fact]
        public void FullCheck_DownloadsTheClient_ThenFindsNothingToDownload()
        {
            using (var server = new TestServer())
            {
                server.Add("system/l2.ini", Ini);
                server.AddGzip(Ini);
                server.Add("maps/17_22.map", Map);
                server.AddManifest("7", TestServer.Entry("system/l2.ini", Ini, true), TestServer.Entry("maps/17_22.map", Map, false));
                string root = TempFolder();
                var config = new LauncherConfig { ManifestUrls = new[] { server.Url + "manifest.json" }, GameDirectory = root };
                using (var form = new LauncherForm(config))
                {
                    FullCheck(form);
                    Assert.Equal("Client is up to date · version 7", Status(form));
                    Assert.Equal(100, Field<SmoothProgressBar>(form, "_progressBar").Value);
                    Assert.Equal(Ini, File.ReadAllBytes(Path.Combine(root, "system", "l2.ini")));
                    Assert.Equal(Map, File.ReadAllBytes(Path.Combine(root, "maps", "17_22.map")));

                    int requests = server.Log.Length;
                    FullCheck(form);
                    Assert.Equal("Client is up to date · version 7", Status(form));
                    Assert.Equal(new[] { "manifest.json" }, server.Log.Skip(requests));
                }
            }
        }

        [Fact]
        public void FullCheck_ReportsAFileThatFailsItsChecksum()
        {
            using (var server = new TestServer())
            {
                server.Add("maps/17_22.map", Encoding.ASCII.GetBytes("map 17_23"));
                server.AddManifest("7", TestServer.Entry("maps/17_22.map", Map, false));
                string root = TempFolder();
                var config = new LauncherConfig { ManifestUrls = new[] { server.Url + "manifest.json" }, GameDirectory = root, DownloadAttempts = 1 };
                using (var form = new LauncherForm(config))
                {
                    FullCheck(form);
                    Assert.Equal("Update failed: Could not download maps/17_22.map after 1 attempts.", Status(form));
                    Assert.Equal("TRY AGAIN", Field<Label>(form, "_progressLabel").Text);
                    Assert.Empty(Directory.GetFiles(root, "*", SearchOption.AllDirectories));
                }
            }
        }

        [Fact]
        public void FullCheck_CancelsMidDownload_AndResumesWhereItStopped()
        {
            byte[] big = new byte[600 * 1024];
            new Random(7).NextBytes(big);
            using (var server = new TestServer())
            {
                server.Add("data/big.dat", big);
                server.AddManifest("7", TestServer.Entry("data/big.dat", big, false));
                server.StallPath = "data/big.dat";
                string root = TempFolder();
                var config = new LauncherConfig { ManifestUrls = new[] { server.Url + "manifest.json" }, GameDirectory = root };
                using (var form = new LauncherForm(config))
                {
                    GoldButton button = Find<GoldButton>(form, "FULL CHECK");
                    Click(button);
                    Until(() => Status(form) == "Downloading data/big.dat");
                    Assert.Equal("CANCEL", button.Text);
                    Click(button);
                    Until(() => !Field<bool>(form, "_busy"));
                    Assert.Equal("Update canceled · run FULL CHECK to continue (downloads resume).", Status(form));
                    server.Release.Set();

                    FullCheck(form);
                    Assert.Equal("Client is up to date · version 7", Status(form));
                    Assert.Equal(big, File.ReadAllBytes(Path.Combine(root, "data", "big.dat")));
                    Assert.Contains(server.Log, x => x.StartsWith("data/big.dat bytes=") && !x.EndsWith("=0-"));
                }
            }
        }

        [Fact]
        public void Play_StartsTheClientInItsFolderWithTheLaunchArguments()
        {
            string root = TempFolder();
            string system = Path.Combine(root, "system");
            WriteScript(Path.Combine(system, "L2.exe"), "echo \"$(pwd) $*\" > started.txt");
            using (var form = new LauncherForm(new LauncherConfig { GameDirectory = root, LaunchArguments = "account=test -fast" }))
            {
                Call(form, "SetReady", "ready");
                Click(Field<GoldButton>(form, "_playButton"));
                Until(() => File.Exists(Path.Combine(system, "started.txt")) && File.ReadAllText(Path.Combine(system, "started.txt")).EndsWith("\n"));
                Assert.Equal(system + " account=test -fast", File.ReadAllText(Path.Combine(system, "started.txt")).Trim());
                Assert.Equal(FormWindowState.Minimized, form.WindowState);
            }
        }

        [Fact]
        public void Links_SayComingSoonWithoutAnAddress_AndOpenGameFolderCallsExplorer()
        {
            string root = TempFolder();
            string tools = TempFolder();
            WriteScript(Path.Combine(tools, "explorer.exe"), "echo \"$1\" > \"" + tools + "/opened.txt\"");
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", tools + ":" + path);
            try
            {
                using (var form = new LauncherForm(new LauncherConfig { GameDirectory = root }))
                {
                    Click(Find<IconLinkButton>(form, "CREATE ACCOUNT"));
                    Assert.Equal("Create account: coming soon.", Status(form));
                    Click(Find<IconLinkButton>(form, "OPEN GAME FOLDER"));
                    Until(() => File.Exists(Path.Combine(tools, "opened.txt")));
                    Until(() => File.ReadAllText(Path.Combine(tools, "opened.txt")).EndsWith("\n"));
                    Assert.Equal(root, File.ReadAllText(Path.Combine(tools, "opened.txt")).Trim());
                }
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }
    }
}
