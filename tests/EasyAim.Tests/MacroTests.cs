/*
 * Tests macro building and playback. A tap macro that presses A for 300 ms and sets the right
 * trigger is bound to the RB+LB combo, and MacroEngine.Process is fed live snapshots. PassThrough
 * overlays only the controls the macro sets and lets the rest of the live pad through, while
 * Replace outputs only the macro's state. A finished macro stops affecting the pad while the combo
 * stays held.
 */
using EasyAim.ControllerEmulator;
using Xunit;

namespace EasyAim.Tests;

public class MacroTests
{
    /// <summary>
    /// The live snapshots below keep LB held, so RB alone decides whether the combo is down.
    /// </summary>
    private static readonly ButtonCombo Trigger = new(ControllerButton.RB, ControllerButton.LB);

    private static Macro BuildTap(MacroOverrideMode mode) => MacroBuilder.Create("Tap")
        .PressFor(ControllerButton.A, 300)
        .SetAxis(ControllerAxis.RightTrigger, 1000)
        .Wait(300)
        .WithMode(mode)
        .Build();

    [Fact]
    public void Builder_LaysOutTimeline()
    {
        var macro = BuildTap(MacroOverrideMode.Replace);
        // PressFor yields a press at 0 ms and a release after 300 ms, and SetAxis shares that 300
        // ms timestamp.
        Assert.Equal([0.0, 300.0, 300.0], macro.Frames.Select(f => f.TimestampMs));
        Assert.Equal(MacroOverrideMode.Replace, macro.OverrideMode);
        Assert.False(macro.IsRecorded);
    }

    [Fact]
    public void PassThroughMacro_StartsOnCombo_AndLetsUnsetControlsThrough()
    {
        var engine = new MacroEngine();
        engine.Bind(Trigger, BuildTap(MacroOverrideMode.PassThrough));
        var live = new ControllerSnapshot { LB = true, X = true, LeftStickX = 1234 };

        Assert.False(engine.Process(live with { RB = false }).A);  // combo not held: nothing plays

        var first = engine.Process(live with { RB = true });
        Assert.True(first.A);
        Assert.True(first.X);
        Assert.True(first.LB);
        Assert.Equal(1234, first.LeftStickX);
        // At 0 ms the trigger frame has not played yet, so RT is still 0.
        Assert.Equal(0, first.RT);

        // Sleeping past 300 ms lets the release and trigger frames play on the next Process call.
        Thread.Sleep(400);
        var later = engine.Process(live with { RB = true, A = true });
        Assert.False(later.A);                                    // the macro released A
        Assert.Equal(255, later.RT);                              // trigger value clamped to 255

        // After the last frame the live pad passes through, and holding the combo does not restart it.
        var after = engine.Process(live with { RB = true, A = true });
        Assert.True(after.A);
        Assert.Equal(0, after.RT);
    }

    [Fact]
    public void ReplaceMacro_ReplacesTheWholePad()
    {
        var engine = new MacroEngine();
        engine.Bind(Trigger, BuildTap(MacroOverrideMode.Replace));

        // A single call both starts the macro and applies its first frame.
        var s = engine.Process(new ControllerSnapshot { LB = true, RB = true, X = true, LeftStickX = 1234 });
        Assert.True(s.A);
        Assert.False(s.X);
        Assert.False(s.LB);
        Assert.Equal(0, s.LeftStickX);
    }
}
