/*
 * Builds a Macro through chained calls that each return the same builder. A millisecond time
 * cursor starts at zero and only Wait advances it. Each press, release or axis call records a
 * one-action frame stamped with the current cursor, and Build sorts those frames by timestamp into
 * the finished macro.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EasyAim.ControllerEmulator;

/// <summary>
/// Fluent builder for constructing macros programmatically.
/// </summary>
public class MacroBuilder
{
    private string _name;
    private readonly List<MacroFrame> _frames = new();
    /// <summary>
    /// Timestamp for the next recorded frame. For example, PressFor(A, 50) then Press(B) stamps A's
    /// press at 0, and both A's release and B's press at 50.
    /// </summary>
    private double _cursor;
    private MacroOverrideMode _mode;

    public static MacroBuilder Create(string name) => new() { _name = name };

    public MacroBuilder Press(ControllerButton button)
    {
        AddButtonAction(button, true);
        return this;
    }

    public MacroBuilder Release(ControllerButton button)
    {
        AddButtonAction(button, false);
        return this;
    }

    public MacroBuilder PressFor(ControllerButton button, double durationMs)
    {
        Press(button);
        Wait(durationMs);
        Release(button);
        return this;
    }

    public MacroBuilder SetAxis(ControllerAxis axis, short value)
    {
        _frames.Add(new MacroFrame
        {
            TimestampMs = _cursor,
            Actions = new[] { new MacroAction { Type = MacroActionType.Axis, Axis = axis, ShortValue = value } }
        });
        return this;
    }

    public MacroBuilder Wait(double ms)
    {
        _cursor += ms;
        return this;
    }

    public MacroBuilder WithMode(MacroOverrideMode mode)
    {
        _mode = mode;
        return this;
    }

    public Macro Build()
    {
        // OrderBy is a stable sort, so frames that share a timestamp keep the order in which they
        // were added.
        return new Macro
        {
            Name = _name,
            Frames = _frames.OrderBy(f => f.TimestampMs).ToArray(),
            OverrideMode = _mode,
            IsRecorded = false
        };
    }

    private void AddButtonAction(ControllerButton button, bool value)
    {
        _frames.Add(new MacroFrame
        {
            TimestampMs = _cursor,
            Actions = new[] { new MacroAction { Type = MacroActionType.Button, Button = button, BoolValue = value } }
        });
    }
}
