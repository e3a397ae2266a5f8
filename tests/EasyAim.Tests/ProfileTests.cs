/*
 * Tests ProfileManager. Profiles are keyed by a normalised process name and saved as JSON files in
 * a per-user profile folder. Loading reads them back and logs and skips broken files. Activating a
 * profile rebuilds the shared InputTransformPipeline from its settings, ActivateDefault swaps the
 * pipeline back, and both raise OnProfileSwitched.
 */
using EasyAim.ControllerEmulator;
using Xunit;

namespace EasyAim.Tests;

public class ProfileTests
{
    /// <summary>
    /// On Unix, ApplicationData follows XDG_CONFIG_HOME, which the test module points at a
    /// temporary per-process folder before any test runs.
    /// </summary>
    private static readonly string ProfileDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EasyAim", "Profiles");

    [Fact]
    public void CreateProfile_NormalisesProcessName()
    {
        var profiles = new ProfileManager(new InputTransformPipeline());
        var profile = profiles.CreateProfile("My Game", "MyGame.EXE");
        // 'MyGame.EXE' becomes 'mygame': lower-cased and without the extension.
        Assert.Equal("mygame", profile.ProcessName);
        Assert.Same(profile, profiles.Profiles["mygame"]);
    }

    [Fact]
    public void SaveLoadDelete_RoundTripThroughJson_SkippingBrokenFiles()
    {
        // The preset supplies the curve, power and hair-trigger values checked after loading; only
        // the remap and the macro name are added here.
        var saved = GameProfile.CreateWarzonePreset();
        saved.ProcessName = "roundtrip";
        saved.ButtonRemaps[ControllerButton.A] = ControllerButton.B;
        saved.AutoLoadMacros.Add("Triple tap");
        // Saved by one manager and loaded by a fresh one, so the values really pass through the
        // file.
        new ProfileManager(new InputTransformPipeline()).SaveProfile(saved);
        var broken = Path.Combine(ProfileDir, "broken.json");
        // A file that fails to parse sits beside the good one, to show that loading carries on
        // past it.
        File.WriteAllText(broken, "{ not json");

        var profiles = new ProfileManager(new InputTransformPipeline());
        var logs = new List<string>();
        profiles.OnLog += logs.Add;
        profiles.LoadAllProfiles();

        var loaded = profiles.Profiles["roundtrip"];
        Assert.Equal(saved.Name, loaded.Name);
        Assert.Equal(CurveType.Power, loaded.RightStickCurve);
        Assert.Equal(1.3, loaded.RightStickPower);
        Assert.Equal(20, loaded.HairTriggerLeftThreshold);
        Assert.Equal(ControllerButton.B, loaded.ButtonRemaps[ControllerButton.A]);
        Assert.Equal(["Triple tap"], loaded.AutoLoadMacros);
        Assert.Contains(logs, l => l.StartsWith("[Profile] Failed to load " + broken));
        // Enums are written by name, not by number.
        Assert.Contains("\"Power\"", File.ReadAllText(Path.Combine(ProfileDir, "roundtrip.json")));

        // Deleting by 'RoundTrip.exe' reaches the 'roundtrip' entry, so delete normalises names
        // the same way create does.
        profiles.DeleteProfile("RoundTrip.exe");
        File.Delete(broken);
        Assert.False(profiles.Profiles.ContainsKey("roundtrip"));
        Assert.False(File.Exists(Path.Combine(ProfileDir, "roundtrip.json")));
    }

    [Fact]
    public void ActivateProfile_BuildsItsPipeline_AndActivateDefaultGoesBack()
    {
        var pipeline = new InputTransformPipeline();
        var profiles = new ProfileManager(pipeline);
        var switched = new List<string>();
        profiles.OnProfileSwitched += p => switched.Add(p.Name);
        var profile = profiles.CreateProfile("Inverted", "inverted");
        profile.InvertLeftX = true;
        profile.LeftStickSensitivity = 0.5;
        profile.HairTriggerEnabled = true;
        profile.HairTriggerRightThreshold = 100;
        // RT 130 is past the right hair-trigger threshold of 100, so the profile fires it at 255.
        var input = new ControllerSnapshot { LeftStickX = 20000, LeftStickY = 1000, RT = 130 };

        profiles.ActivateProfile(profile);
        var shaped = pipeline.Process(input);
        // Dead zone 0.08 rescales X to 18893, sensitivity halves it, and the inversion flips it.
        Assert.Equal(-9446, shaped.LeftStickX);
        Assert.Equal(255, shaped.RT);
        Assert.Same(profile, profiles.ActiveProfile);

        profiles.ActivateDefault();
        var plain = pipeline.Process(input);
        // Without the profile the left stick keeps only the dead-zone rescale, 18893; 18893 halved
        // is 9446.5, which the profile truncated to 9446 before negating.
        Assert.Equal(18893, plain.LeftStickX);
        // The default pipeline still changes the trigger from 130 to 124, but with no hair trigger
        // it stays partial.
        Assert.Equal(124, plain.RT);
        // One event per activation, in order.
        Assert.Equal(["Inverted", "Default"], switched);
    }
}
