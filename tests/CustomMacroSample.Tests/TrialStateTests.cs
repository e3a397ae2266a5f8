/*
 * Checks the signed free-trial record in its two storage tiers, the registry value and the host
 * file, through helpers that call the macro's own save and load. Each test starts and ends with
 * Clean. The tests cover a round trip, a tampered tier, migration of an unsigned legacy file and
 * how conflicting tiers are merged.
 */
using System;
using System.IO;
using Xunit;
using static CustomMacroSample.Tests.PluginHarness;

namespace CustomMacroSample.Tests
{
    /// <summary>The tiers that work here: the registry (Mono keeps it in files) and the hidden host file.</summary>
    public class TrialStateTests : IDisposable
    {
        public TrialStateTests() => Clean();

        public void Dispose() => Clean();

        [Fact]
        public void SignedState_RoundTripsThroughTheTiers()
        {
            SaveTrial(1000, 0);
            // The registry tier holds the record as JSON text, and the file tier holds an
            // identical copy.
            Assert.Contains("\"SessionStartedUtcUnix\":1000", RegistryTier);
            Assert.Equal(RegistryTier, File.ReadAllText(AdsPath));
            Assert.Equal((1000L, 0L), LoadTrial());
        }

        [Fact]
        public void TamperedTier_ForcesFifteenMinuteCooldown_InEveryTier()
        {
            SaveTrial(1000, 0);
            // Changing a value in one tier without re-signing it is what the load treats as
            // tampering.
            File.WriteAllText(AdsPath, File.ReadAllText(AdsPath).Replace(":1000,", ":5000,"));

            var (started, cooldownUntil) = LoadTrial();
            Assert.Equal(0, started);
            // Fifteen minutes is 900 seconds; the lower bound of 895 allows for seconds passing
            // between the load and this check.
            Assert.InRange(cooldownUntil, Now + 895, Now + 900);
            // The reset record is written back to both tiers, so they agree again.
            Assert.Contains("\"SessionStartedUtcUnix\":0", RegistryTier);
            Assert.Equal(RegistryTier, File.ReadAllText(AdsPath));
        }

        [Fact]
        public void LegacyPlainFile_IsMigratedAndDeleted()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LegacyPath)!);
            File.WriteAllText(LegacyPath, "{\"SessionStartedUtcUnix\":1234,\"CooldownUntilUtcUnix\":0}");

            Assert.Equal((1234L, 0L), LoadTrial());
            Assert.False(File.Exists(LegacyPath));
            // The migrated record is signed, as the Hmac field in the registry text shows.
            Assert.Contains("\"Hmac\":", RegistryTier);
        }

        [Fact]
        public void MostRestrictiveTier_Wins()
        {
            SaveTrial(500, 0);
            var session500 = RegistryTier;
            var cooldown = Now + 300;
            SaveTrial(0, cooldown);
            // Restores only the registry tier, so the tiers disagree: one has a 300-second
            // cooldown, the other a session started at 500.
            RegistryTier = session500;
            Assert.Equal((0L, cooldown), LoadTrial());

            SaveTrial(200, 0);
            RegistryTier = session500;
            // With two sessions and no cooldown, the earlier start, 200, wins over 500, since it
            // counts more time as used.
            Assert.Equal((200L, 0L), LoadTrial());
        }
    }
}
