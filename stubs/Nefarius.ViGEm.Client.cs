// Stand-in for Nefarius.ViGEm.Client (not served by NuGet; ViGEmBus is a driver). The virtual
// DualShock 4 keeps the state set on it; SubmitReport writes one line to standard output when the
// report differs from the last one it wrote. A "game" hands an output report (rumble) to every
// connected pad with DualShock4Controller.SendOutputReport, which AwaitRawOutputReport returns;
// Disconnect ends the wait with an exception.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.DualShock4;

namespace Nefarius.ViGEm.Client
{
    public class ViGEmClient : IDisposable
    {
        public IDualShock4Controller CreateDualShock4Controller() => new DualShock4Controller();

        public void Dispose() { }
    }
}

namespace Nefarius.ViGEm.Client.Targets.DualShock4
{
    public enum DualShock4Button { ThumbRight, ThumbLeft, Options, Share, TriggerRight, TriggerLeft, ShoulderRight, ShoulderLeft, Triangle, Circle, Cross, Square }
    public enum DualShock4SpecialButton { Ps, Touchpad }
    public enum DualShock4DPadDirection { None, Northwest, West, Southwest, South, Southeast, East, Northeast, North }
    public enum DualShock4Slider { LeftTrigger, RightTrigger }
    public enum DualShock4Axis { LeftThumbX, LeftThumbY, RightThumbX, RightThumbY }
}

namespace Nefarius.ViGEm.Client.Targets
{
    public interface IDualShock4Controller
    {
        void Connect();
        void Disconnect();
        void SetButtonState(DualShock4Button button, bool pressed);
        void SetButtonState(DualShock4SpecialButton button, bool pressed);
        void SetDPadDirection(DualShock4DPadDirection direction);
        void SetSliderValue(DualShock4Slider slider, byte value);
        void SetAxisValue(DualShock4Axis axis, byte value);
        void SubmitReport();
        IEnumerable<byte> AwaitRawOutputReport();
    }

    public sealed class DualShock4Controller : IDualShock4Controller
    {
        private static readonly List<DualShock4Controller> Connected = new List<DualShock4Controller>();
        private readonly HashSet<string> _buttons = new HashSet<string>();
        private readonly Dictionary<string, byte> _values = new Dictionary<string, byte>();
        private DualShock4DPadDirection _dpad;
        private string? _lastReport;
        private BlockingCollection<byte[]> _outputReports = new BlockingCollection<byte[]>();

        /// <summary>Hands an output report from the game side to every connected virtual pad.</summary>
        public static void SendOutputReport(byte[] report)
        {
            lock (Connected) foreach (var pad in Connected) pad._outputReports.Add(report);
        }

        public void Connect()
        {
            lock (Connected) { _outputReports = new BlockingCollection<byte[]>(); Connected.Add(this); }
        }

        public void Disconnect()
        {
            lock (Connected) { Connected.Remove(this); _outputReports.CompleteAdding(); }
        }

        public void SetButtonState(DualShock4Button button, bool pressed) => SetButton(button.ToString(), pressed);
        public void SetButtonState(DualShock4SpecialButton button, bool pressed) => SetButton(button.ToString(), pressed);
        public void SetDPadDirection(DualShock4DPadDirection direction) => _dpad = direction;
        public void SetSliderValue(DualShock4Slider slider, byte value) => _values[slider.ToString()] = value;
        public void SetAxisValue(DualShock4Axis axis, byte value) => _values[axis.ToString()] = value;

        public void SubmitReport()
        {
            var report = $"DS4 buttons=[{string.Join(",", _buttons.OrderBy(b => b, StringComparer.Ordinal))}] dpad={_dpad} "
                + string.Join(" ", _values.OrderBy(v => v.Key, StringComparer.Ordinal).Select(v => $"{v.Key}={v.Value}"));
            if (report == _lastReport) return;
            _lastReport = report;
            Console.WriteLine(report);
        }

        /// <summary>Blocks until the game side sends an output report; throws once disconnected.</summary>
        public IEnumerable<byte> AwaitRawOutputReport() => _outputReports.Take();

        private void SetButton(string name, bool pressed)
        {
            if (pressed) _buttons.Add(name); else _buttons.Remove(name);
        }
    }
}
