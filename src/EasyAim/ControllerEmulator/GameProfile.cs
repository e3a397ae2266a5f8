using System;
using System.Collections.Generic;

namespace EasyAim.ControllerEmulator;

/// <summary>
/// Per-game controller profile. Stores all pipeline settings, button remaps,
/// macros, and hotkeys for a specific game executable.
/// Serializable to JSON for persistence.
/// </summary>
public class GameProfile
{
    /// <summary>Display name for this profile.</summary>
    public string Name { get; set; } = "Default";

    /// <summary>
    /// Process name to match, lowercase and without the ".exe" extension.
    /// "default" = default/global profile.
    /// </summary>
    public string ProcessName { get; set; } = "default";

    /// <summary>Inner deadzone radius for the left stick (0.0-1.0).</summary>
    public double LeftStickDeadZone { get; set; } = 0.08;

    /// <summary>Inner deadzone radius for the right stick (0.0-1.0).</summary>
    public double RightStickDeadZone { get; set; } = 0.08;

    /// <summary>Minimum output after deadzone. 0 = off.</summary>
    public double LeftStickAntiDeadZone { get; set; } = 0;

    /// <summary>Minimum output after deadzone. 0 = off.</summary>
    public double RightStickAntiDeadZone { get; set; } = 0;

    /// <summary>Deadzone for the analog triggers (0-255).</summary>
    public byte TriggerDeadZone { get; set; } = 10;

    /// <summary>Remap buttons. Empty = no remapping.</summary>
    public Dictionary<ControllerButton, ControllerButton> ButtonRemaps { get; set; } = new();

    /// <summary>Swap left/right sticks.</summary>
    public bool SwapSticks { get; set; }

    /// <summary>Invert vertical axis of left stick.</summary>
    public bool InvertLeftY { get; set; }

    /// <summary>Invert vertical axis of right stick.</summary>
    public bool InvertRightY { get; set; }

    /// <summary>Invert horizontal axis of left stick.</summary>
    public bool InvertLeftX { get; set; }

    /// <summary>Invert horizontal axis of right stick.</summary>
    public bool InvertRightX { get; set; }

    /// <summary>Response curve for the left stick.</summary>
    public CurveType LeftStickCurve { get; set; }

    /// <summary>Response curve for the right stick.</summary>
    public CurveType RightStickCurve { get; set; }

    /// <summary>Power exponent for the left stick response curve (default 2.0).</summary>
    public double LeftStickPower { get; set; } = 2.0;

    /// <summary>Power exponent for the right stick response curve (default 2.0).</summary>
    public double RightStickPower { get; set; } = 2.0;

    /// <summary>Global sensitivity multiplier for left stick (default 1.0).</summary>
    public double LeftStickSensitivity { get; set; } = 1.0;

    /// <summary>Global sensitivity multiplier for right stick (default 1.0).</summary>
    public double RightStickSensitivity { get; set; } = 1.0;

    /// <summary>Enable hair trigger sensitivity amplification.</summary>
    public bool HairTriggerEnabled { get; set; }

    /// <summary>Left trigger hair trigger threshold (0-255).</summary>
    public byte HairTriggerLeftThreshold { get; set; } = 1;

    /// <summary>Right trigger hair trigger threshold (0-255).</summary>
    public byte HairTriggerRightThreshold { get; set; } = 1;

    /// <summary>Macro names to auto-load when this profile activates.</summary>
    public List<string> AutoLoadMacros { get; set; } = new();

    /// <summary>Create a default profile with no modifications.</summary>
    public static GameProfile CreateDefault() => new()
    {
        Name = "Default",
        ProcessName = "default"
    };

    /// <summary>Create a sample profile for a first-person shooter.</summary>
    public static GameProfile CreateWarzonePreset() => new()
    {
        Name = "Call of Duty: Warzone",
        ProcessName = "cod",
        RightStickDeadZone = 0.05,
        LeftStickDeadZone = 0.06,
        RightStickAntiDeadZone = 0.02,
        RightStickCurve = CurveType.Power,
        RightStickPower = 1.3,
        HairTriggerEnabled = true,
        HairTriggerLeftThreshold = 20,
        HairTriggerRightThreshold = 10,
        TriggerDeadZone = 5
    };
}
