/*
 * Tests each input transform stage alone and then the pipeline. Sticks are handled as fractions of
 * 32767. The dead zone is radial over both axes, rescales past its edge and has an optional
 * anti-dead-zone floor, and the trigger dead zone rescales 0–255 the same way. Remap, curve,
 * sensitivity and hair trigger each change one aspect. Results clamp to the stick and trigger
 * ranges, and the pipeline applies stages in the order they were added.
 */
using EasyAim.ControllerEmulator;
using Xunit;

namespace EasyAim.Tests;

public class TransformTests
{
    [Fact]
    public void DeadZone_IsRadial_RescalesPastIt_WithAntiDeadZoneFloor()
    {
        var dz = new DeadZoneTransform { LeftStickDeadZone = 0.2, RightStickDeadZone = 0.2, RightStickAntiDeadZone = 0.3, TriggerDeadZone = 55 };

        // Each axis alone is inside the radius, but together (magnitude 0.212) they are outside.
        var diagonal = dz.Process(new ControllerSnapshot { LeftStickX = 4914, LeftStickY = 4914 });
        // 4914 is 0.15 of full scale per axis. The 0.012 past the 0.2 radius, rescaled over the
        // remaining 0.8, gives about 348 per axis.
        Assert.InRange(diagonal.LeftStickX, 1, 400);
        Assert.Equal(diagonal.LeftStickX, diagonal.LeftStickY);

        var s = dz.Process(new ControllerSnapshot { LeftStickX = 6000, RightStickX = 6600, RightStickY = 0, LT = 55, RT = 155 });
        // 6000 is 0.183 of full scale, inside the 0.2 radius.
        Assert.Equal(0, s.LeftStickX);
        Assert.InRange(s.RightStickX, 9830, 9900);   // just past the radius: the anti-dead-zone's 0.3
        // A trigger exactly at the dead zone of 55 gives 0.
        Assert.Equal(0, s.LT);
        Assert.Equal(127, s.RT);                     // (155 - 55) * 255 / 200

        // Full deflection maps to full output, so the rescale reaches both ends.
        var full = dz.Process(new ControllerSnapshot { RightStickX = short.MaxValue, LT = 255 });
        Assert.Equal(short.MaxValue, full.RightStickX);
        Assert.Equal(255, full.LT);
    }

    [Fact]
    public void Remap_ShowsSourceOnTarget_SwapsThenInverts()
    {
        var remap = new ButtonRemapTransform
        {
            ButtonMap = { [ControllerButton.A] = ControllerButton.B, [ControllerButton.B] = ControllerButton.A },
            SwapSticks = true, InvertLeftX = true, InvertRightY = true
        };
        // After the swap the left stick is (-32768, 400); inverting X gives 32768, which does not
        // fit a short and clamps to 32767.
        var s = remap.Process(new ControllerSnapshot { A = true, X = true, LeftStickX = 100, LeftStickY = 200, RightStickX = short.MinValue, RightStickY = 400 });

        // A maps to B and B to A. Only A is pressed, so the output has B and not A, and the
        // unmapped X passes through.
        Assert.False(s.A);
        Assert.True(s.B);
        Assert.True(s.X);
        Assert.Equal(short.MaxValue, s.LeftStickX);
        Assert.Equal(400, s.LeftStickY);
        Assert.Equal(100, s.RightStickX);
        // The right stick now holds the old left values, and its Y of 200 is inverted to -200.
        Assert.Equal(-200, s.RightStickY);
    }

    [Fact]
    public void Curve_Sensitivity_HairTrigger_Rules()
    {
        var curve = new ResponseCurveTransform { RightStickCurve = CurveType.Power, RightStickPower = 2.0 };
        var c = curve.Process(new ControllerSnapshot { LeftStickX = 16384, RightStickX = 16384, RightStickY = 0 });
        Assert.Equal(16384, c.LeftStickX);             // Linear leaves the left stick alone
        Assert.InRange(c.RightStickX, 8190, 8195);     // 0.5 squared

        var sens = new SensitivityTransform { LeftStickMultiplier = 3.0, RightStickMultiplier = 0.5 };
        var s = sens.Process(new ControllerSnapshot { LeftStickX = 20000, LeftStickY = -20000, RightStickX = 1000 });
        // 20000 times 3 is 60000, and -20000 times 3 is -60000; both clamp to the short range.
        Assert.Equal(short.MaxValue, s.LeftStickX);
        Assert.Equal(short.MinValue, s.LeftStickY);
        Assert.Equal(500, s.RightStickX);

        var hair = new HairTriggerTransform { LeftThreshold = 20, RightThreshold = 10 };
        var h = hair.Process(new ControllerSnapshot { LT = 19, RT = 10 });
        // LT 19 is below its threshold of 20 and drops to 0; RT 10 meets its threshold exactly and
        // goes to the full 255.
        Assert.Equal(0, h.LT);
        Assert.Equal(255, h.RT);

        // A disabled hair trigger returns the input unchanged.
        Assert.Equal(19, new HairTriggerTransform { Enabled = false }.Process(new ControllerSnapshot { LT = 19 }).LT);
    }

    [Fact]
    public void Pipeline_RunsStagesInOrderAdded()
    {
        var pipeline = new InputTransformPipeline();
        pipeline.Add(new SensitivityTransform { LeftStickMultiplier = 2.0 });
        pipeline.Add(new DeadZoneTransform { LeftStickDeadZone = 0.5 });
        // 0.3 doubled to 0.6 is past the 0.5 dead zone; the other order would zero it.
        Assert.NotEqual(0, pipeline.Process(new ControllerSnapshot { LeftStickX = 9830 }).LeftStickX);

        pipeline.Clear();
        pipeline.Add(new DeadZoneTransform { LeftStickDeadZone = 0.5 });
        pipeline.Add(new SensitivityTransform { LeftStickMultiplier = 2.0 });
        // With the dead zone first, 9830 is 0.3 of full scale, inside 0.5, so it becomes 0 and
        // doubling leaves it at 0.
        Assert.Equal(0, pipeline.Process(new ControllerSnapshot { LeftStickX = 9830 }).LeftStickX);
    }
}
