/*
 * Each test seeds the saved trial record with SaveTrial (session start, cooldown end), starts the
 * macro, answers its licence prompt with Try Free, and then checks the status line, the dialogs,
 * the Aim Assist toggle and the record read back with LoadTrial. The numbers are seconds: 3600 is
 * the free hour and 900 the 15-minute cooldown.
 */
using System;
using Xunit;
using static CustomMacroSample.Tests.PluginHarness;

namespace CustomMacroSample.Tests
{
    public class FreeTrialTests : PluginTest
    {
        private bool AimAssistOn => Plugin.Toggle("Aim Assist").Enable;

        /// <summary>Starts the macro and answers its licence prompt with Try Free.</summary>
        private void TryFree(Action? beforeAnswer = null)
        {
            Plugin.Start();
            var prompt = WaitForDialog(LicenseDialog);
            // The hook runs while the prompt is open and before the click, so the record it seeds
            // is the one the Try Free answer works from.
            beforeAnswer?.Invoke();
            Click(prompt, "▶  Try Free");
        }

        [Fact]
        public void TryFree_StartsOneHourSession_CountingDown_WithWantedTogglesOn()
        {
            TryFree();
            // The first status reads the full hour and a later one reads 59m 5x s, which shows the
            // countdown ticking.
            Assert.True(Plugin.HasStatus(s => s == "⏱ FREE SESSION  ·  60m 00s remaining"));
            Assert.True(Plugin.HasStatus(s => s.StartsWith("⏱ FREE SESSION  ·  59m 5")));
            Assert.True(AimAssistOn);
            Assert.False(Plugin.Toggle("Rapid Fire").Enable);
            // The recorded start must fall within the last 10 seconds.
            Assert.InRange(LoadTrial().SessionStarted, Now - 10, Now);
        }

        [Fact]
        public void SessionPastOneHour_BlocksWithCooldown()
        {
            // A start 3700 s ago is past the 3600-s hour, so Try Free should give a cooldown
            // instead of a session.
            SaveTrial(Now - 3700, 0);
            TryFree();
            Assert.True(Plugin.HasStatus(s => s == "⏳ COOLDOWN  ·  15m 00s until next free session"));
            Assert.False(AimAssistOn);
            var (started, cooldownUntil) = LoadTrial();
            Assert.Equal(0, started);
            // The start is cleared to 0, and the cooldown ends 900 s on; the range allows 15 s for
            // the test to run.
            Assert.InRange(cooldownUntil, Now + 885, Now + 900);
        }

        [Fact]
        public void SavedCooldown_Blocks()
        {
            SaveTrial(0, Now + 600);
            TryFree();
            // A cooldown 600 s away reads either 10m 00s or 9m 5x s, depending on when the status
            // is taken.
            Assert.True(Plugin.HasStatus(s => s.StartsWith("⏳ COOLDOWN  ·  9m 5") || s.StartsWith("⏳ COOLDOWN  ·  10m 00s")));
            Assert.False(AimAssistOn);
        }

        [Fact]
        public void MarketingDialog_OpensAtFortyFiveMinutes()
        {
            // A start 2699 s ago is one second short of 45 minutes (2700 s), so the marketing
            // dialog should open about a second into the resumed session.
            TryFree(() => SaveTrial(Now - 2699, 0));
            var dialog = WaitForDialog("Loving EasyAim?");
            Assert.Contains("You've been playing for 45 minutes", TextOf(dialog));
            Assert.True(AimAssistOn);
        }

        [Fact]
        public void AtSixtyMinutes_ExpiryDialogAndCooldown()
        {
            // With 4 s of the hour left, Aim Assist first comes on and then goes off when the
            // session expires.
            TryFree(() => SaveTrial(Now - 3596, 0));
            Assert.True(Plugin.WaitFor(() => AimAssistOn));
            WaitForDialog("Free Session Ended");
            Assert.True(Plugin.HasStatus(s => s == "⏳ COOLDOWN  ·  15m 00s until next free session"));
            Assert.False(AimAssistOn);
            Assert.InRange(LoadTrial().CooldownUntil, Now + 885, Now + 900);
        }

        [Fact]
        public void NextSession_OpensWhenCooldownEnds()
        {
            // The cooldown ends 3 s on: the status counts down through 0m 0x s and then a fresh
            // 60-minute session starts.
            TryFree(() => SaveTrial(0, Now + 3));
            Assert.True(Plugin.HasStatus(s => s.StartsWith("⏳ COOLDOWN  ·  0m 0")));
            Assert.False(AimAssistOn);
            Assert.True(Plugin.HasStatus(s => s == "⏱ FREE SESSION  ·  60m 00s remaining"));
            Assert.True(Plugin.WaitFor(() => AimAssistOn));
        }
    }
}
