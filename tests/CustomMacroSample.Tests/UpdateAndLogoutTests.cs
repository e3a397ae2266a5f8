using System;
using System.IO;
using Xunit;
using static CustomMacroSample.Tests.PluginHarness;

namespace CustomMacroSample.Tests
{
    public class UpdateTests : IDisposable
    {
        private readonly LicenseServer _server;
        private readonly PluginHarness _plugin;

        public UpdateTests()
        {
            Clean();
            _server = new LicenseServer("9.9.9");
            WantToggles("Aim Assist");
            _plugin = new PluginHarness();
        }

        public void Dispose()
        {
            _plugin.Dispose();
            _server.Dispose();
        }

        [Fact]
        public void OutdatedManifest_StopsFreeMode_BeforeTrialState_AndTriggersUpdate()
        {
            _plugin.Start();
            Click(WaitForDialog(LicenseDialog), "▶  Try Free");

            Assert.True(_plugin.HasPrinted("EasyAim 1.0.0 is outdated. Download the update at https://www.macro-upgrade.example/download"));
            Assert.Contains("https://www.macro-upgrade.example/download", TextOf(WaitForDialog("Update Required")));
            Assert.Null(RegistryTier);
            Assert.False(File.Exists(AdsPath));
            Assert.Empty(_plugin.Statuses);
            Assert.False(_plugin.Toggle("Aim Assist").Enable);
        }
    }

    public class LogoutTests : IDisposable
    {
        private readonly LicenseServer _server;
        private readonly PluginHarness _plugin;

        public LogoutTests()
        {
            Clean();
            _server = new LicenseServer("1.0.0");
            WantToggles("Aim Assist");
            _plugin = new PluginHarness();
        }

        public void Dispose()
        {
            _plugin.Dispose();
            _server.Dispose();
        }

        [Fact]
        public void Logout_ClearsKeyAndToken_Blocks_AndChecksAgain()
        {
            _plugin.Start();
            var first = WaitForDialog(LicenseDialog);
            Click(first, "▶  Try Free");
            var aim = _plugin.Toggle("Aim Assist");
            Assert.True(_plugin.WaitFor(() => aim.Enable));
            WriteShared(CredsPath, "EA-STORED-0001");
            _plugin.Call("SetRuntimeTokenState", "runtime-token", DateTimeOffset.UtcNow.AddHours(1));

            var logout = _plugin.Toggle("Logout");
            RunSta(() => logout.Enable = true);
            var message = WaitForDialog("EasyAim");
            Assert.Contains("Logged out.", TextOf(message));
            Assert.True(_plugin.HasPrinted("Logout requested."));
            Assert.False(File.Exists(CredsPath));
            Assert.False((bool)_plugin.Call("HasUsableRuntimeToken")!);
            Assert.False(aim.Enable);
            Assert.False(logout.Enable);

            Click(message, "OK");
            Click(WaitForDialog(LicenseDialog, first), "Cancel");
            Assert.True(_plugin.HasPrinted("No license key entered. EasyAim stays disabled."));
        }
    }
}
