/*
 * Drives the licence flow end to end through the harness: a key the local server refuses, a stored
 * key with no server answering, and the rules that turn a refusal reason into prompt text and
 * follow-up actions. The first two tests start the macro on its own thread and answer its dialogs
 * as a user would. They check the printed log, the dialog text and the stored-key file. The third
 * test calls private members by name.
 */
using System;
using System.IO;
using Xunit;
using static CustomMacroSample.Tests.PluginHarness;

namespace CustomMacroSample.Tests
{
    public class LicenseTests : PluginTest
    {
        [Fact]
        public void EnteredKey_RefusedByServer_BlocksAndPromptsAgain_CancelStaysBlocked()
        {
            Plugin.Start();
            var first = WaitForDialog(LicenseDialog);
            Click(first, "Activate", typed: "EA-TEST-0001");

            // Passing the first form as an exception makes the wait find the new prompt that
            // follows the refusal, not the one just answered.
            var again = WaitForDialog(LicenseDialog, first);
            Assert.True(Plugin.HasPrinted("Device not enrolled. Attempting activation..."));
            Assert.True(Plugin.HasPrinted("Activation failed: license_not_found - License key not found."));
            Assert.Contains("License key not found.\n\nEnter valid key.", TextOf(again));
            // A refused key is not written to the stored-key file.
            Assert.False(File.Exists(CredsPath));
            Click(again, "Cancel");
            Assert.True(Plugin.HasPrinted("No license key entered. EasyAim stays disabled."));

            // Switching a toggle on now switches it straight back off and shows why.
            var aim = Plugin.Toggle("Aim Assist");
            // The toggle's handler opens a message box, so the change runs on its own STA thread
            // and the test waits for that box instead.
            RunSta(() => aim.Enable = true);
            var message = WaitForDialog("EasyAim");
            Assert.Contains("No license key entered. EasyAim stays disabled.", TextOf(message));
            Assert.False(aim.Enable);
            Click(message, "OK");
        }

        [Fact]
        public void StoredKey_UnreachableServer_KeepsTheKey_AndPromptsWithTheReason()
        {
            WriteShared(CredsPath, "EA-STORED-0001");
            // Overrides the address the base class pointed at its server before Start reads it, so
            // the stored key is checked against a loopback port where the test expects no server.
            Environment.SetEnvironmentVariable("EASYAIM_LICENSE_SERVER", "http://127.0.0.1:9");
            Plugin.Start();

            var prompt = WaitForDialog(LicenseDialog);
            // Labels are joined with newlines, so index 1 is the prompt's second label, the one
            // carrying the failure reason.
            Assert.StartsWith("Cannot reach the license server", TextOf(prompt).Split('\n')[1]);
            Assert.Contains("\n\nEnter valid key.", TextOf(prompt));
            // Unlike a refusal, a connection failure leaves the stored key in place.
            Assert.True(File.Exists(CredsPath));
            Click(prompt, "Cancel");
        }

        [Fact]
        public void RefusalReasons_ChooseThePromptAndWhatHappensNext()
        {
            // BuildPrompt takes the reason and the server's message. Most reasons keep the message
            // and add a follow-up line, while license_expired replaces it.
            string Prompt(string reason) => (string)Plugin.Call("BuildPrompt", reason, "Refused.")!;
            Assert.Equal("Refused.\n\nThis device must be reset or revoked on the server before reactivation.", Prompt("HWID_MISMATCH"));
            Assert.Equal("License expired.\n\nEnter new key.", Prompt("license_expired"));
            Assert.Equal("Refused.\n\nThis license has no free activation slots.", Prompt("activation_limit_reached"));
            Assert.Equal("Refused.\n\nUpdate EasyAim, then try again.", Prompt("version_blocked"));

            bool Rule(string rule, string reason) => (bool)Plugin.Call(rule, reason)!;
            // Reasons match regardless of case: License_Not_Found clears the key and TIMEOUT
            // counts as a network reason, while a blank reason clears nothing.
            Assert.True(Rule("ShouldClearStoredKey", "License_Not_Found"));
            Assert.False(Rule("ShouldClearStoredKey", " "));
            Assert.False(Rule("ShouldClearStoredKey", "network_error"));
            Assert.True(Rule("IsVersionOutdated", "client_outdated"));
            Assert.False(Rule("IsVersionOutdated", "device_not_enrolled"));
            Assert.True(Rule("IsNetworkLikeReason", "TIMEOUT"));
            Assert.False(Rule("IsNetworkLikeReason", "license_not_found"));
        }
    }
}
