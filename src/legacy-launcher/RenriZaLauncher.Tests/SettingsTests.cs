using System.Collections.Generic;
using System.IO;
using Xunit;

namespace DorlaRex.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void Settings_KeepDefaultsForWhatTheFileLeavesOut_AndFindTheGameFolder()
        {
            string folder = TestSupport.TempFolder();
            string path = Path.Combine(folder, "launcher.json");
            File.WriteAllText(path, "{ \"ServerHost\": \"127.0.0.1\", \"ManifestUrls\": null, \"Rates\": null, \"GameDirectory\": \"client\" }");
            LauncherConfig config = LauncherConfig.Load(path);
            Assert.Equal("127.0.0.1", config.ServerHost);
            Assert.Equal(2106, config.ServerPort);
            Assert.Equal("system/L2.exe", config.GameExecutable);
            Assert.Empty(config.ManifestUrls);
            Assert.Empty(config.Rates);
            Assert.Equal(Path.Combine(LauncherConfig.BaseDirectory, "client"), config.ResolveGameRoot());

            Assert.Equal(LauncherConfig.BaseDirectory, LauncherConfig.Load(Path.Combine(folder, "absent.json")).ResolveGameRoot());
            config.GameDirectory = folder;
            Assert.Equal(folder, config.ResolveGameRoot());
        }

        [Fact]
        public void LauncherUpdate_IsOfferedOnlyForAHigherVersion()
        {
            Assert.True(LauncherUpdater.IsNewer(new LauncherInfo { Version = " 1.2.1 " }));
            Assert.True(LauncherUpdater.IsNewer(new LauncherInfo { Version = "2.0" }));
            Assert.False(LauncherUpdater.IsNewer(new LauncherInfo { Version = "1.2.0" }));
            Assert.False(LauncherUpdater.IsNewer(new LauncherInfo { Version = "1.1.9" }));
            Assert.False(LauncherUpdater.IsNewer(new LauncherInfo { Version = "latest" }));
            Assert.False(LauncherUpdater.IsNewer(new LauncherInfo()));
        }
    }
}
