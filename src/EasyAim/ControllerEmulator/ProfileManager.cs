/*
 * Keeps game profiles in a dictionary keyed by lowercase process name and stores each one as an
 * indented JSON file named after that key. Activating a profile clears the shared pipeline and
 * rebuilds it: a deadzone step is always added, and each other step only when the profile changes
 * something it governs. A background loop polls the foreground window every two seconds and
 * activates the profile whose key matches that window's process, falling back to the built-in
 * default when none matches.
 */
namespace EasyAim.ControllerEmulator;

using System.Text.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Manages per-game controller profiles with auto-detection via process name.
/// When a game is detected, the corresponding profile is activated.
/// </summary>
public class ProfileManager
{
    /// <summary>
    /// Files live under the user's roaming application data folder. Each file name is a profile key
    /// plus .json, which DeleteProfile relies on to find the file.
    /// </summary>
    private static readonly string ProfileDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "EasyAim", "Profiles");

    /// <summary>
    /// Keyed by ProcessName, so adding a profile with an existing key replaces the older one.
    /// </summary>
    private readonly Dictionary<string, GameProfile> _profiles = new();
    private readonly InputTransformPipeline _pipeline;
    private GameProfile? _activeProfile;
    /// <summary>
    /// Built in memory by the constructor and not added to _profiles there, so the detection loop
    /// reaches it only through ActivateDefault.
    /// </summary>
    private GameProfile? _defaultProfile;
    private CancellationTokenSource? _detectionCts;
    private Task? _detectionTask;
    public GameProfile? ActiveProfile => _activeProfile;
    public IReadOnlyDictionary<string, GameProfile> Profiles => _profiles;

    public event Action<string>? OnLog;
    public event Action<GameProfile>? OnProfileSwitched;

    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    public ProfileManager(InputTransformPipeline pipeline)
    {
        _pipeline = pipeline;
        _defaultProfile = GameProfile.CreateDefault();
        // Setting the field directly bypasses ActivateProfile, so at construction the pipeline is
        // left untouched and OnProfileSwitched is not raised.
        _activeProfile = _defaultProfile;
    }

    /// <summary>Create a new profile for a specific game.</summary>
    public GameProfile CreateProfile(string name, string processName)
    {
        // Normalizes the key so that "Game.EXE" becomes "game". Replace removes every ".exe"
        // occurrence, not only a trailing one.
        var profile = new GameProfile
        {
            Name = name,
            ProcessName = processName.ToLowerInvariant().Replace(".exe", "")
        };
        _profiles[profile.ProcessName] = profile;
        return profile;
    }

    /// <summary>Save a profile to disk.</summary>
    public void SaveProfile(GameProfile profile)
    {
        // Uses the profile's ProcessName as it stands, without the lowercasing and ".exe"
        // stripping that CreateProfile and DeleteProfile apply.
        _profiles[profile.ProcessName] = profile;
        SaveToDisk(profile);
    }

    /// <summary>Delete a profile.</summary>
    public void DeleteProfile(string processName)
    {
        var key = processName.ToLowerInvariant().Replace(".exe", "");
        _profiles.Remove(key);
        var path = Path.Combine(ProfileDir, key + ".json");
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>Activate a profile and apply its settings to the pipeline.</summary>
    public void ActivateProfile(GameProfile profile)
    {
        // Profiles are compared by Name, so switching between two profiles that share a name is
        // ignored and the pipeline keeps the first one's settings.
        if (_activeProfile?.Name == profile.Name) return;
        _activeProfile = profile;
        // The pipeline is rebuilt before subscribers are notified, so OnProfileSwitched handlers
        // already see the new transforms.
        ApplyProfileToPipeline(profile);
        OnProfileSwitched?.Invoke(profile);
        Log($"Profile activated: {profile.Name}");
    }

    /// <summary>Activate the default/global profile.</summary>
    public void ActivateDefault()
    {
        ActivateProfile(_defaultProfile!);
    }

    /// <summary>
    /// Start auto-detection polling. Detects foreground process changes
    /// and matches against registered profiles.
    /// </summary>
    public void StartAutoDetection()
    {
        _detectionCts = new CancellationTokenSource();
        _detectionTask = Task.Run(() => DetectionLoop(_detectionCts.Token));
        Log("Auto-detection started.");
    }

    public void StopAutoDetection()
    {
        // Waits up to three seconds for the loop to end. The exception that Wait raises for the
        // cancelled delay is swallowed.
        _detectionCts?.Cancel();
        try { _detectionTask?.Wait(3000); } catch { }
        Log("Auto-detection stopped.");
    }

    private async Task DetectionLoop(CancellationToken ct)
    {
        string? lastProcess = null;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var process = GetForegroundProcessName();
                // Acts only when the foreground process changes, so the lookup and activation run
                // once per switch rather than on every two-second tick.
                if (process != null && process != lastProcess)
                {
                    lastProcess = process;
                    var key = process.ToLowerInvariant();

                    if (_profiles.TryGetValue(key, out var matched))
                    {
                        ActivateProfile(matched);
                    }
                    else if (_activeProfile != _defaultProfile)
                    {
                        // Reached only when the process has no profile and the default is not
                        // already active.
                        ActivateDefault();
                    }
                }
            }
            catch { }

            // Errors from a single poll are swallowed so the loop keeps running. Cancellation
            // during this delay throws and ends the loop.
            await Task.Delay(2000, ct).ConfigureAwait(false);
        }
    }

    private static string? GetForegroundProcessName()
    {
        try
        {
            var hwnd = NativeMethods.GetForegroundWindow();
            NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
            using var proc = System.Diagnostics.Process.GetProcessById((int)pid);
            return proc.ProcessName.ToLowerInvariant();
        }
        catch
        {
            // Any failure, such as a process that exits between the two calls, yields null, and
            // the loop simply tries again on its next tick.
            return null;
        }
    }

    private void ApplyProfileToPipeline(GameProfile profile)
    {
        _pipeline.Clear();
        _pipeline.Add(new DeadZoneTransform
        {
            LeftStickDeadZone = profile.LeftStickDeadZone,
            RightStickDeadZone = profile.RightStickDeadZone,
            LeftStickAntiDeadZone = profile.LeftStickAntiDeadZone,
            RightStickAntiDeadZone = profile.RightStickAntiDeadZone,
            TriggerDeadZone = profile.TriggerDeadZone
        });

        // This step is skipped when it would change nothing, meaning no remaps, no stick swap and
        // no axis inversion.
        if (profile.ButtonRemaps.Count > 0 || profile.SwapSticks || profile.InvertLeftY || profile.InvertRightY || profile.InvertLeftX || profile.InvertRightX)
        {
            _pipeline.Add(new ButtonRemapTransform
            {
                ButtonMap = profile.ButtonRemaps,
                SwapSticks = profile.SwapSticks,
                InvertLeftY = profile.InvertLeftY,
                InvertRightY = profile.InvertRightY,
                InvertLeftX = profile.InvertLeftX,
                InvertRightX = profile.InvertRightX
            });
        }

        if (profile.LeftStickCurve != CurveType.Linear || profile.RightStickCurve != CurveType.Linear)
        {
            _pipeline.Add(new ResponseCurveTransform
            {
                Enabled = true,
                LeftStickCurve = profile.LeftStickCurve,
                RightStickCurve = profile.RightStickCurve,
                LeftStickPower = profile.LeftStickPower,
                RightStickPower = profile.RightStickPower
            });
        }

        // The 0.001 tolerance treats a value such as 1.0004 as exactly 1.0, so no sensitivity step
        // is added for it.
        if (Math.Abs(profile.LeftStickSensitivity - 1.0) > 0.001 || Math.Abs(profile.RightStickSensitivity - 1.0) > 0.001)
        {
            _pipeline.Add(new SensitivityTransform
            {
                Enabled = true,
                LeftStickMultiplier = profile.LeftStickSensitivity,
                RightStickMultiplier = profile.RightStickSensitivity
            });
        }

        if (profile.HairTriggerEnabled)
        {
            _pipeline.Add(new HairTriggerTransform
            {
                Enabled = true,
                LeftThreshold = profile.HairTriggerLeftThreshold,
                RightThreshold = profile.HairTriggerRightThreshold
            });
        }
    }

    // -- Persistence --

    public void LoadAllProfiles()
    {
        Directory.CreateDirectory(ProfileDir);
        foreach (var file in Directory.GetFiles(ProfileDir, "*.json"))
        {
            try
            {
                var json = File.ReadAllText(file);
                var profile = JsonSerializer.Deserialize<GameProfile>(json, _jsonOpts);
                if (profile != null)
                {
                    // The key comes from the ProcessName inside the JSON, not from the file name,
                    // so a later file with the same ProcessName replaces an earlier one.
                    _profiles[profile.ProcessName] = profile;
                    Log($"Loaded profile: {profile.Name} ({profile.ProcessName})");
                }
            }
            catch (Exception ex)
            {
                // An unreadable or malformed file is logged and skipped, and the remaining files
                // still load.
                Log($"Failed to load {file}: {ex.Message}");
            }
        }
    }

    public void SaveAllProfiles()
    {
        Directory.CreateDirectory(ProfileDir);
        foreach (var profile in _profiles.Values)
        {
            SaveToDisk(profile);
        }
    }

    private void SaveToDisk(GameProfile profile)
    {
        Directory.CreateDirectory(ProfileDir);
        var path = Path.Combine(ProfileDir, profile.ProcessName + ".json");
        var json = JsonSerializer.Serialize(profile, _jsonOpts);
        File.WriteAllText(path, json);
    }

    private void Log(string msg) => OnLog?.Invoke($"[Profile] {msg}");
}
