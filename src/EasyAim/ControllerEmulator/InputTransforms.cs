using System;
using System.Collections.Generic;

namespace EasyAim.ControllerEmulator;

/// <summary>Response curve applied to a stick's magnitude.</summary>
public enum CurveType
{
    /// <summary>Output equals input.</summary>
    Linear,
    /// <summary>Magnitude raised to the profile's power exponent.</summary>
    Power
}

/// <summary>One stage of the input pipeline.</summary>
public interface IInputTransform
{
    ControllerSnapshot Process(ControllerSnapshot snapshot);
}

/// <summary>
/// Ordered list of transforms run on every frame. The stage list is replaced, never changed in
/// place, so a frame in progress on the poll thread keeps the list it started with while another
/// thread rebuilds the pipeline.
/// </summary>
public class InputTransformPipeline
{
    private readonly object _sync = new();
    private volatile IInputTransform[] _stages = Array.Empty<IInputTransform>();

    public void Add(IInputTransform transform)
    {
        lock (_sync) _stages = [.. _stages, transform];
    }

    public void Clear()
    {
        lock (_sync) _stages = Array.Empty<IInputTransform>();
    }

    /// <summary>Run the stages in the order they were added.</summary>
    public ControllerSnapshot Process(ControllerSnapshot snapshot)
    {
        foreach (var stage in _stages) snapshot = stage.Process(snapshot);
        return snapshot;
    }
}

/// <summary>Shared conversions between XInput's short axes and the unit range.</summary>
internal static class StickMath
{
    public static double ToUnit(short value) => Math.Max(-1.0, value / 32767.0);

    public static short FromUnit(double value) => (short)Math.Round(Math.Clamp(value, -1.0, 1.0) * 32767);

    /// <summary>
    /// Reshape a stick's magnitude, keeping its direction. Past the unit circle (the corners) each
    /// axis is clamped to its range.
    /// </summary>
    public static void Reshape(ref short x, ref short y, Func<double, double> magnitude)
    {
        double ux = ToUnit(x), uy = ToUnit(y);
        double mag = Math.Sqrt(ux * ux + uy * uy);
        if (mag == 0) return;
        double scale = magnitude(mag) / mag;
        x = FromUnit(ux * scale);
        y = FromUnit(uy * scale);
    }
}

/// <summary>
/// Radial inner dead zone per stick: inside the radius the stick reads centred, past it the rest of
/// the travel is rescaled to the full range, starting at the anti-dead-zone. Triggers at or below
/// the trigger dead zone read zero and the rest is rescaled to 0..255.
/// </summary>
public class DeadZoneTransform : IInputTransform
{
    public double LeftStickDeadZone { get; set; }
    public double RightStickDeadZone { get; set; }
    public double LeftStickAntiDeadZone { get; set; }
    public double RightStickAntiDeadZone { get; set; }
    public byte TriggerDeadZone { get; set; }

    public ControllerSnapshot Process(ControllerSnapshot s)
    {
        ApplyStick(ref s.LeftStickX, ref s.LeftStickY, LeftStickDeadZone, LeftStickAntiDeadZone);
        ApplyStick(ref s.RightStickX, ref s.RightStickY, RightStickDeadZone, RightStickAntiDeadZone);
        s.LT = ApplyTrigger(s.LT);
        s.RT = ApplyTrigger(s.RT);
        return s;
    }

    private static void ApplyStick(ref short x, ref short y, double deadZone, double antiDeadZone)
    {
        StickMath.Reshape(ref x, ref y, mag => mag <= deadZone
            ? 0
            : antiDeadZone + (mag - deadZone) / (1 - deadZone) * (1 - antiDeadZone));
    }

    private byte ApplyTrigger(byte value)
        => value <= TriggerDeadZone ? (byte)0 : (byte)((value - TriggerDeadZone) * 255 / (255 - TriggerDeadZone));
}

/// <summary>
/// Button remapping and stick layout: a source button's press shows on its target instead, the
/// sticks can be swapped, and each axis inverted (after the swap).
/// </summary>
public class ButtonRemapTransform : IInputTransform
{
    public Dictionary<ControllerButton, ControllerButton> ButtonMap { get; set; } = new();
    public bool SwapSticks { get; set; }
    public bool InvertLeftY { get; set; }
    public bool InvertRightY { get; set; }
    public bool InvertLeftX { get; set; }
    public bool InvertRightX { get; set; }

    public ControllerSnapshot Process(ControllerSnapshot input)
    {
        var s = input;
        foreach (var source in ButtonMap.Keys) s.SetButton(source, false);
        foreach (var (source, target) in ButtonMap)
        {
            if (input.GetButton(source)) s.SetButton(target, true);
        }

        if (SwapSticks)
        {
            (s.LeftStickX, s.RightStickX) = (s.RightStickX, s.LeftStickX);
            (s.LeftStickY, s.RightStickY) = (s.RightStickY, s.LeftStickY);
        }
        if (InvertLeftX) s.LeftStickX = Invert(s.LeftStickX);
        if (InvertLeftY) s.LeftStickY = Invert(s.LeftStickY);
        if (InvertRightX) s.RightStickX = Invert(s.RightStickX);
        if (InvertRightY) s.RightStickY = Invert(s.RightStickY);
        return s;
    }

    /// <summary>-32768 has no positive twin and becomes 32767.</summary>
    private static short Invert(short value) => (short)Math.Min(32767, -value);
}

/// <summary>Power response curve on each stick's magnitude.</summary>
public class ResponseCurveTransform : IInputTransform
{
    public bool Enabled { get; set; } = true;
    public CurveType LeftStickCurve { get; set; }
    public CurveType RightStickCurve { get; set; }
    public double LeftStickPower { get; set; } = 2.0;
    public double RightStickPower { get; set; } = 2.0;

    public ControllerSnapshot Process(ControllerSnapshot s)
    {
        if (!Enabled) return s;
        if (LeftStickCurve == CurveType.Power) StickMath.Reshape(ref s.LeftStickX, ref s.LeftStickY, m => Math.Pow(m, LeftStickPower));
        if (RightStickCurve == CurveType.Power) StickMath.Reshape(ref s.RightStickX, ref s.RightStickY, m => Math.Pow(m, RightStickPower));
        return s;
    }
}

/// <summary>Multiplies each stick's axes, clamped to the axis range.</summary>
public class SensitivityTransform : IInputTransform
{
    public bool Enabled { get; set; } = true;
    public double LeftStickMultiplier { get; set; } = 1.0;
    public double RightStickMultiplier { get; set; } = 1.0;

    public ControllerSnapshot Process(ControllerSnapshot s)
    {
        if (!Enabled) return s;
        s.LeftStickX = Scale(s.LeftStickX, LeftStickMultiplier);
        s.LeftStickY = Scale(s.LeftStickY, LeftStickMultiplier);
        s.RightStickX = Scale(s.RightStickX, RightStickMultiplier);
        s.RightStickY = Scale(s.RightStickY, RightStickMultiplier);
        return s;
    }

    private static short Scale(short value, double multiplier)
        => (short)Math.Clamp(Math.Round(value * multiplier), short.MinValue, short.MaxValue);
}

/// <summary>A trigger at or past its threshold reads fully pressed; below it, released.</summary>
public class HairTriggerTransform : IInputTransform
{
    public bool Enabled { get; set; } = true;
    public byte LeftThreshold { get; set; } = 1;
    public byte RightThreshold { get; set; } = 1;

    public ControllerSnapshot Process(ControllerSnapshot s)
    {
        if (!Enabled) return s;
        s.LT = s.LT >= LeftThreshold ? (byte)255 : (byte)0;
        s.RT = s.RT >= RightThreshold ? (byte)255 : (byte)0;
        return s;
    }
}
