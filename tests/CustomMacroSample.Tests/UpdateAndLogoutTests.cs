/*
 * Runs two flows against the local server. With a manifest offering 9.9.9, choosing Try Free is
 * stopped by the version check before any trial state, status or toggle changes. Logging out
 * deletes the stored key, drops the runtime token, switches the toggles off and brings the licence
 * prompt back.
 */
using System;
using System.IO;
using Xunit;
using static CustomMacroSample.Tests.PluginHarness;

namespace CustomMacroSample.Tests
{
    public class UpdateTests : PluginTest
    {
        /// <summary>
        /// The server advertises 9.9.9, newer than the 1.0.0 the macro reports, so the update path
        /// is taken.
        /// </summary>
        public UpdateTests() : base("9.9.9") { }

        [Fact]
        public void OutdatedManifest_StopsFreeMode_BeforeTrialState_AndTriggersUpdate()
        {
            Plugin.Start();
            Click(WaitForDialog(LicenseDialog), "▶  Try Free");

            Assert.True(Plugin.HasPrinted("EasyAim 1.0.0 is outdated. Download the update at https://www.macro-upgrade.example/download"));
            Assert.Contains("https://www.macro-upgrade.example/download", TextOf(WaitForDialog("Update Required")));
            // Neither trial tier was written, because the version check comes before trial state
            // is touched.
            Assert.Null(RegistryTier);
            Assert.False(File.Exists(AdsPath));
            Assert.Empty(Plugin.Statuses);
            Assert.False(Plugin.Toggle("Aim Assist").Enable);
        }
    }

    public class LogoutTests : PluginTest
    {
        [Fact]
        public void Logout_ClearsKeyAndToken_Blocks_AndChecksAgain()
        {
            Plugin.Start();
            var first = WaitForDialog(LicenseDialog);
            Click(first, "▶  Try Free");
            var aim = Plugin.Toggle("Aim Assist");
            // Try Free turns on the toggles the settings snapshot asked for, here Aim Assist. This
            // happens asynchronously, so the test polls.
            Assert.True(Plugin.WaitFor(() => aim.Enable));
            WriteShared(CredsPath, "EA-STORED-0001");
            // Gives the macro a key on disk and a runtime token valid for an hour, so logout has
            // both to clear.
            Plugin.Call("SetRuntimeTokenState", "runtime-token", DateTimeOffset.UtcNow.AddHours(1));

            var logout = Plugin.Toggle("Logout");
            RunSta(() => logout.Enable = true);
            var message = WaitForDialog("EasyAim");
            Assert.Contains("Logged out.", TextOf(message));
            Assert.True(Plugin.HasPrinted("Logout requested."));
            Assert.False(File.Exists(CredsPath));
            Assert.False((bool)Plugin.Call("HasUsableRuntimeToken")!);
            Assert.False(aim.Enable);
            Assert.False(logout.Enable);

            Click(message, "OK");
            // After logout the macro checks again and shows a new licence prompt, distinct from
            // the first one that was answered with Try Free.
            Click(WaitForDialog(LicenseDialog, first), "Cancel");
            Assert.True(Plugin.HasPrinted("No license key entered. EasyAim stays disabled."));
        }
    }
}
