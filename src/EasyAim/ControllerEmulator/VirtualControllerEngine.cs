namespace EasyAim.ControllerEmulator;

using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.DualShock4;
using SharpDX.XInput;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Core virtual controller engine that polls a physical Xbox controller at sub-millisecond
/// intervals, processes it through the modifier pipeline, and forwards it to a virtual
/// DualShock4 (PlayStation 4) controller. Games detect the virtual device as a
/// real PlayStation controller.
/// </summary>
public class VirtualControllerEngine : IDisposable
{
    private readonly ViGEmClient _vigemClient;
    private IDualShock4Controller? _virtualController;
    private Controller? _physicalController;
    private CancellationTokenSource? _cts;
    private Task? _pollTask;
    private InputTransformPipeline _pipeline;
    private ProfileManager _profileManager;
    private MacroEngine _macroEngine;
    /// <summary>
    /// 1000 µs, i.e. 1000 Hz by default.
    /// </summary>
    private int _pollIntervalUs = 1000;

    /// <summary>Target poll interval in microseconds (minimum 125). Lower = more responsive but higher CPU.</summary>
    public int PollIntervalUs
    {
        get => _pollIntervalUs;
        // Values below 125 µs are raised to it, which caps polling at 8000 Hz.
        set => _pollIntervalUs = Math.Max(125, value);
    }

    /// <summary>Total frames processed since Start().</summary>
    public long TotalFrames { get; private set; }

    /// <summary>Frames dropped due to timing overruns.</summary>
    public long DroppedFrames { get; private set; }

    /// <summary>Average frame processing time in microseconds.</summary>
    public double AverageLatencyUs { get; private set; }

    public bool IsRunning => _pollTask != null && !_pollTask.IsCompleted;

    public event Action<string>? OnLog;
    /// <summary>Fires on the polling thread for each processed frame.</summary>
    public event Action<ControllerSnapshot>? OnFrameProcessed;
    public event Action<Exception>? OnError;

    public InputTransformPipeline Pipeline => _pipeline;
    public ProfileManager Profiles => _profileManager;
    public MacroEngine Macros => _macroEngine;

    public VirtualControllerEngine()
    {
        _vigemClient = new ViGEmClient();
        _pipeline = new InputTransformPipeline();
        _profileManager = new ProfileManager(_pipeline);
        _macroEngine = new MacroEngine();
    }

    /// <summary>
    /// Initialize the virtual DualShock4 controller and detect the physical Xbox controller.
    /// </summary>
    /// <param name="hidePhysical">If true, use HidHide to hide the physical controller from games.</param>
    /// <returns>True if initialization succeeded.</returns>
    public bool Initialize(bool hidePhysical = true)
    {
        try
        {
            // Detect physical controller
            _physicalController = null;
            // The first connected XInput slot wins, and the rest are ignored.
            foreach (UserIndex idx in new[] { UserIndex.One, UserIndex.Two, UserIndex.Three, UserIndex.Four })
            {
                var ctrl = new Controller(idx);
                if (ctrl.IsConnected)
                {
                    _physicalController = ctrl;
                    Log($"Physical controller found: UserIndex.{idx}");
                    break;
                }
            }

            if (_physicalController == null)
            {
                Log("ERROR: No physical Xbox controller detected.");
                return false;
            }

            // Hide physical controller from other applications
            if (hidePhysical)
            {
                HidHideManager.HideXboxControllers();
                Log("Physical controller hidden via HidHide.");
            }

            // Create virtual DualShock4 controller (PlayStation)
            _virtualController = _vigemClient.CreateDualShock4Controller();
            _virtualController.Connect();
            Log("Virtual DualShock 4 controller created and connected.");

            // Background thread forwarding rumble output reports to the physical controller
            Task.Run(() =>
            {
                // Runs until Dispose sets _virtualController to null. Each wait blocks until the
                // virtual device receives an output report.
                while (_virtualController != null)
                {
                    try
                    {
                        var report = _virtualController.AwaitRawOutputReport().ToArray();
                        // Shorter reports are ignored. Bytes 4 and 5 are scaled by 257 so that
                        // 0–255 spans the full ushort range: 255 × 257 = 65535 and 128 × 257 =
                        // 32896.
                        if (report.Length >= 6)
                        {
                            var vibration = new Vibration
                            {
                                RightMotorSpeed = (ushort)(report[4] * 257),
                                LeftMotorSpeed = (ushort)(report[5] * 257)
                            };
                            _physicalController.SetVibration(vibration);
                        }
                    }
                    catch { }
                }
            });

            return true;
        }
        catch (Exception ex)
        {
            // Gives the pad back if it was hidden before the virtual controller failed.
            if (hidePhysical) HidHideManager.UnhideAll();
            Log($"Initialization failed: {ex.Message}");
            OnError?.Invoke(ex);
            return false;
        }
    }

    /// <summary>
    /// Start the polling loop. Uses a high-precision stopwatch with spin-wait
    /// to hit sub-millisecond intervals.
    /// </summary>
    public void Start()
    {
        if (IsRunning) return;

        // Frame counters reset on each Start. AverageLatencyUs keeps its previous value until 1000
        // new frames have passed.
        _cts = new CancellationTokenSource();
        TotalFrames = 0;
        DroppedFrames = 0;

        // LongRunning gives the loop its own thread, because it spin-waits and never yields to the
        // pool.
        _pollTask = Task.Factory.StartNew(() => PollLoop(_cts.Token),
            _cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

        // For example, 1000 µs prints 1000Hz and 125 µs prints 8000Hz.
        Log($"Polling started at {(1000000 / PollIntervalUs)}Hz");
    }

    public void Stop()
    {
        if (!IsRunning) return;

        _cts?.Cancel();
        try { _pollTask?.Wait(2000); } catch { }
        Log("Polling stopped.");
    }

    /// <summary>
    /// High-precision polling loop. Spin-waits between cycles to achieve
    /// the target poll interval with minimal jitter.
    /// </summary>
    private void PollLoop(CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        long frameTimes = 0;
        long frameCount = 0;

        while (!ct.IsCancellationRequested)
        {
            // Timing is measured from frame start to frame start, so processing time is part of
            // the interval rather than added to it.
            long frameStart = sw.ElapsedTicks;

            try
            {
                // 1. Read physical controller
                if (!_physicalController!.IsConnected)
                {
                    // A disconnected pad counts as a dropped frame. The loop still waits out one
                    // interval, and continue skips the second wait at the bottom.
                    DroppedFrames++;
                    SpinWait(frameStart, sw);
                    continue;
                }

                var state = _physicalController.GetState();
                // Macros run after the pipeline, so their values are not reshaped by deadzones,
                // curves or remaps.
                var snapshot = ControllerSnapshot.FromXInput(state);

                // 2. Process through modifier pipeline
                snapshot = _pipeline.Process(snapshot);

                // 3. Process through macro engine (may override values)
                snapshot = _macroEngine.Process(snapshot);

                // 4. Submit to virtual controller
                SubmitToVirtual(snapshot);

                TotalFrames++;
                // Converts ticks to microseconds with integer division. With Frequency 10,000,000,
                // 25 ticks become 2 µs.
                long frameTime = (sw.ElapsedTicks - frameStart) * 1000000L / Stopwatch.Frequency;
                frameTimes += frameTime;
                frameCount++;

                // Update average latency every 1000 frames
                if (frameCount % 1000 == 0)
                {
                    // Averages over blocks of 1000 frames and then resets, so the value reflects
                    // only the most recent block.
                    AverageLatencyUs = (double)frameTimes / frameCount;
                    frameTimes = 0;
                    frameCount = 0;
                }

                // Runs on the polling thread after the latency is measured. Slow handlers eat into
                // the next interval without showing up in AverageLatencyUs.
                OnFrameProcessed?.Invoke(snapshot);
            }
            catch (Exception ex)
            {
                // Any failure counts as dropped and is reported on the polling thread, and the
                // loop keeps running.
                DroppedFrames++;
                OnError?.Invoke(ex);
            }

            SpinWait(frameStart, sw);
        }
    }

    /// <summary>Spin-wait to achieve precise poll intervals.</summary>
    private void SpinWait(long frameStartTicks, Stopwatch sw)
    {
        // Multiplies before dividing to keep precision: 1000 µs at Frequency 10,000,000 gives
        // 10,000 ticks. If the frame overran, the target has already passed and there is no wait.
        long targetTicks = frameStartTicks + PollIntervalUs * Stopwatch.Frequency / 1000000;
        while (sw.ElapsedTicks < targetTicks)
        {
            // Busy-waits instead of sleeping because Thread.Sleep cannot resolve sub-millisecond
            // intervals. This keeps one core busy while running.
            Thread.SpinWait(10);
        }
    }

    /// <summary>Push a processed snapshot to the virtual DualShock 4 controller.</summary>
    private void SubmitToVirtual(ControllerSnapshot snap)
    {
        // Face buttons: Xbox A/B/X/Y → DS4 Cross/Circle/Square/Triangle
        // (matching visual position on controller)
        _virtualController!.SetButtonState(DualShock4Button.Cross, snap.A);
        _virtualController.SetButtonState(DualShock4Button.Circle, snap.B);
        _virtualController.SetButtonState(DualShock4Button.Square, snap.X);
        _virtualController.SetButtonState(DualShock4Button.Triangle, snap.Y);
        _virtualController.SetButtonState(DualShock4Button.ShoulderLeft, snap.LB);
        _virtualController.SetButtonState(DualShock4Button.ShoulderRight, snap.RB);
        _virtualController.SetButtonState(DualShock4Button.Share, snap.Back);
        _virtualController.SetButtonState(DualShock4Button.Options, snap.Start);
        _virtualController.SetButtonState(DualShock4SpecialButton.Ps, snap.Guide);
        _virtualController.SetButtonState(DualShock4Button.ThumbLeft, snap.LS);
        _virtualController.SetButtonState(DualShock4Button.ThumbRight, snap.RS);

        // D-pad with diagonal support
        DualShock4DPadDirection dir;
        // Diagonals are checked first. Opposite directions held together resolve to the first
        // single match, so Up+Down gives North and Left+Right gives West.
        if (snap.DPadUp && snap.DPadRight) dir = DualShock4DPadDirection.Northeast;
        else if (snap.DPadUp && snap.DPadLeft) dir = DualShock4DPadDirection.Northwest;
        else if (snap.DPadDown && snap.DPadRight) dir = DualShock4DPadDirection.Southeast;
        else if (snap.DPadDown && snap.DPadLeft) dir = DualShock4DPadDirection.Southwest;
        else if (snap.DPadUp) dir = DualShock4DPadDirection.North;
        else if (snap.DPadDown) dir = DualShock4DPadDirection.South;
        else if (snap.DPadLeft) dir = DualShock4DPadDirection.West;
        else if (snap.DPadRight) dir = DualShock4DPadDirection.East;
        else dir = DualShock4DPadDirection.None;
        _virtualController.SetDPadDirection(dir);

        // Triggers: byte (0-255) → DS4 analog (already 0-255)
        _virtualController.SetSliderValue(DualShock4Slider.LeftTrigger, snap.LT);
        _virtualController.SetSliderValue(DualShock4Slider.RightTrigger, snap.RT);

        // Axes: short (-32768 to 32767) → DS4 byte (0-255, 128=center). XInput Y is positive up
        // and DS4 Y is 0 at the top, so Y is flipped (~y keeps the full range and the center).
        _virtualController.SetAxisValue(DualShock4Axis.LeftThumbX, ShortToByte(snap.LeftStickX));
        _virtualController.SetAxisValue(DualShock4Axis.LeftThumbY, ShortToByte((short)~snap.LeftStickY));
        _virtualController.SetAxisValue(DualShock4Axis.RightThumbX, ShortToByte(snap.RightStickX));
        _virtualController.SetAxisValue(DualShock4Axis.RightThumbY, ShortToByte((short)~snap.RightStickY));

        _virtualController.SubmitReport();
    }

    /// <summary>Convert short (-32768 to 32767) to byte (0-255) for DS4 axis data.</summary>
    private static byte ShortToByte(short value)
    {
        // Integer division truncates toward zero: -32768 gives 0, -1 and 0 give 128, and 32767
        // gives 255.
        return (byte)System.Math.Clamp(value / 256 + 128, 0, 255);
    }


    private void Log(string msg) => OnLog?.Invoke($"[VCE] {msg}");

    public void Dispose()
    {
        // Polling stops before disconnecting so no report is submitted to a removed device.
        // Nulling the controller ends the rumble loop, and unhiding comes last to give the pad
        // back to other applications.
        Stop();
        _virtualController?.Disconnect();
        _virtualController = null;
        _vigemClient?.Dispose();
        HidHideManager.UnhideAll();
    }
}
