using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace EasyAim.ControllerEmulator;

/// <summary>What a macro action changes.</summary>
public enum MacroActionType
{
    /// <summary>Sets a button to BoolValue.</summary>
    Button,
    /// <summary>Sets an axis or trigger to ShortValue.</summary>
    Axis
}

/// <summary>How a playing macro meets the live pad.</summary>
public enum MacroOverrideMode
{
    /// <summary>Every control the macro has not set passes through from the live pad.</summary>
    PassThrough,
    /// <summary>The macro replaces the whole pad while it plays; controls it has not set read neutral.</summary>
    Replace
}

/// <summary>One change of one control.</summary>
public class MacroAction
{
    public MacroActionType Type { get; set; }
    public ControllerButton Button { get; set; }
    public bool BoolValue { get; set; }
    public ControllerAxis Axis { get; set; }
    public short ShortValue { get; set; }

    internal void ApplyTo(ref ControllerSnapshot snapshot)
    {
        if (Type == MacroActionType.Button) snapshot.SetButton(Button, BoolValue);
        else snapshot.SetAxis(Axis, ShortValue);
    }
}

/// <summary>The actions that take effect at one point of a macro's timeline.</summary>
public class MacroFrame
{
    /// <summary>Milliseconds from the start of the macro.</summary>
    public double TimestampMs { get; set; }
    public MacroAction[] Actions { get; set; } = Array.Empty<MacroAction>();
}

/// <summary>A timeline of actions, ordered by timestamp.</summary>
public class Macro
{
    public string Name { get; set; } = "";
    public MacroFrame[] Frames { get; set; } = Array.Empty<MacroFrame>();
    public MacroOverrideMode OverrideMode { get; set; }
    /// <summary>True for a macro recorded from the pad, false for one built in code.</summary>
    public bool IsRecorded { get; set; }
}

/// <summary>
/// Plays macros over the live snapshot. Each macro is bound to a ButtonCombo and starts when the
/// combo becomes held; while it plays, every frame whose time has come is applied, in order, over
/// the live snapshot (or over a neutral pad in Replace mode). It ends after its last frame.
/// </summary>
public class MacroEngine
{
    private readonly object _sync = new();
    private readonly List<Binding> _bindings = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    private sealed class Binding
    {
        public ButtonCombo Trigger;
        public Macro Macro = null!;
        public bool WasHeld;
        public double? StartedMs;
    }

    /// <summary>Start <paramref name="macro"/> whenever <paramref name="trigger"/> becomes held.</summary>
    public void Bind(ButtonCombo trigger, Macro macro)
    {
        lock (_sync) _bindings.Add(new Binding { Trigger = trigger, Macro = macro });
    }

    public ControllerSnapshot Process(ControllerSnapshot live)
    {
        double now = _clock.Elapsed.TotalMilliseconds;
        var output = live;
        lock (_sync)
        {
            foreach (var b in _bindings)
            {
                bool held = b.Trigger.IsActive(live);
                if (held && !b.WasHeld) b.StartedMs = now;
                b.WasHeld = held;
                if (b.StartedMs is not double started) continue;

                double elapsed = now - started;
                var played = b.Macro.OverrideMode == MacroOverrideMode.Replace ? default : output;
                foreach (var frame in b.Macro.Frames)
                {
                    if (frame.TimestampMs > elapsed) break;
                    foreach (var action in frame.Actions) action.ApplyTo(ref played);
                }
                output = played;
                var frames = b.Macro.Frames;
                if (frames.Length == 0 || elapsed >= frames[^1].TimestampMs) b.StartedMs = null;
            }
        }
        return output;
    }
}
