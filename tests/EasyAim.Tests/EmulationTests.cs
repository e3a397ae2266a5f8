/*
 * Exercises the virtual controller engine against a pad fed from the XINPUT_STUB_PAD environment
 * variable. With no pad set, Initialize fails and logs an error. With a pad set, its state is
 * converted each frame to a virtual DualShock 4 whose report is printed to the console, rumble
 * sent to that pad comes back as XInput vibration, and HidHide blocks the physical pad until
 * disposal. Stop freezes the frame counters, and a pad that disappears while running counts
 * dropped frames.
 */
using EasyAim.ControllerEmulator;
using Nefarius.Drivers.HidHide;
using Nefarius.ViGEm.Client.Targets;
using SharpDX.XInput;
using Xunit;

namespace EasyAim.Tests;

public class EmulationTests
{
    /// <summary>
    /// Polls every 10 ms and gives up after the timeout; the condition is tried before the clock.
    /// </summary>
    private static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition()) { if (DateTime.UtcNow > until) return false; Thread.Sleep(10); }
        return true;
    }

    [Fact]
    public void Initialize_WithoutPad_LogsErrorAndFails()
    {
        Environment.SetEnvironmentVariable("XINPUT_STUB_PAD", null);
        using var engine = new VirtualControllerEngine();
        var logs = new List<string>();
        engine.OnLog += logs.Add;

        Assert.False(engine.Initialize());
        Assert.Contains("[VCE] ERROR: No physical Xbox controller detected.", logs);
    }

    [Fact]
    public void PadState_ReachesVirtualDualShock4_AndRumbleComesBack()
    {
        // Each key sets one part of the stub pad's state; the buttons list mixes names with a raw
        // number.
        Environment.SetEnvironmentVariable("XINPUT_STUB_PAD", "buttons=A,Y,Back,1024;lt=7;rt=255;lx=-32768;ly=32767;rx=-1;ry=256");
        var output = new StringWriter();
        var console = Console.Out;
        // The virtual pad writes its report lines to the console, so the output is captured here
        // and restored in finally.
        Console.SetOut(output);
        try
        {
            var hidHide = new HidHideControlService();
            var engine = new VirtualControllerEngine();
            Assert.True(engine.Initialize(hidePhysical: true));
            // Initialize with hidePhysical adds the stub pad's instance id to the block list and
            // turns blocking on.
            Assert.Contains(@"USB\VID_045E&PID_028E\STUBPAD0", hidHide.BlockedInstanceIds);
            Assert.True(hidHide.IsActive);
            Assert.NotEmpty(hidHide.ApplicationPaths);

            engine.Start();
            Assert.True(WaitFor(() => engine.TotalFrames > 10));
            Assert.True(engine.IsRunning);
            // Sticks become bytes around a centre: lx -32768 gives 0, ly 32767 gives 0 because Y
            // is flipped, rx -1 gives 128 and ry 256 gives 127. Triggers pass through unchanged.
            Assert.Contains("DS4 buttons=[Cross,Ps,Share,Triangle] dpad=None LeftThumbX=0 LeftThumbY=0 LeftTrigger=7 RightThumbX=128 RightThumbY=127 RightTrigger=255",
                output.ToString());

            // Changing the variable while running changes the next frames: two d-pad directions
            // merge into one diagonal, Northeast.
            Environment.SetEnvironmentVariable("XINPUT_STUB_PAD", "buttons=DPadUp,DPadRight,LeftShoulder");
            Assert.True(WaitFor(() => output.ToString().Contains("DS4 buttons=[ShoulderLeft] dpad=Northeast")), output.ToString());

            // The fifth and sixth bytes, 128 and 255, come back as 32896 and 65535. Each byte is
            // multiplied by 257, which spreads 0–255 over the full 0–65535 range.
            DualShock4Controller.SendOutputReport([0x05, 0xFF, 0x00, 0x00, 128, 255]);
            Assert.True(WaitFor(() => Controller.LastVibration is { RightMotorSpeed: 32896, LeftMotorSpeed: 65535 }));

            engine.Stop();
            Assert.False(engine.IsRunning);
            // After Stop no more frames are counted, and with the pad present throughout, none
            // were dropped.
            var frames = engine.TotalFrames;
            Thread.Sleep(50);
            Assert.Equal(frames, engine.TotalFrames);
            Assert.Equal(0, engine.DroppedFrames);

            engine.Dispose();
            // Disposing the engine removes its block entry and turns blocking off again.
            Assert.Empty(hidHide.BlockedInstanceIds);
            Assert.False(hidHide.IsActive);
        }
        finally
        {
            Console.SetOut(console);
            Environment.SetEnvironmentVariable("XINPUT_STUB_PAD", null);
        }
    }

    [Fact]
    public void DisconnectedPad_CountsDroppedFrames()
    {
        Environment.SetEnvironmentVariable("XINPUT_STUB_PAD", "lt=0");
        using var engine = new VirtualControllerEngine();
        Assert.True(engine.Initialize(hidePhysical: false));
        engine.Start();
        Assert.True(WaitFor(() => engine.TotalFrames > 0));
        // Clearing the variable makes the stub report no pad. Each frame read then counts as
        // dropped while the loop keeps running.
        Environment.SetEnvironmentVariable("XINPUT_STUB_PAD", null);
        Assert.True(WaitFor(() => engine.DroppedFrames > 10));
        engine.Stop();
    }
}
