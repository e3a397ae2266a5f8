// Stand-in for SharpDX.XInput (not served by NuGet; the Xbox pad is a device). One pad, on
// UserIndex.One, whose state is read from the environment variable XINPUT_STUB_PAD each time it is
// asked. Unset means no pad is connected. The value is a ';'-separated list of key=value pairs:
//   buttons=A,DPadUp   GamepadButtonFlags names or a number (1024 is the Guide bit), comma-separated
//   lt=0..255 rt=0..255 lx= ly= rx= ry= -32768..32767
// Example: XINPUT_STUB_PAD="buttons=A,RightShoulder;rt=255;lx=20000;ry=-12000"
// Keys left out read as zero. The last vibration set on any controller is kept in LastVibration.
using System;

namespace SharpDX.XInput
{
    public enum UserIndex { One = 0, Two = 1, Three = 2, Four = 3, Any = 255 }

    [Flags]
    public enum GamepadButtonFlags : short
    {
        None = 0,
        DPadUp = 0x0001, DPadDown = 0x0002, DPadLeft = 0x0004, DPadRight = 0x0008,
        Start = 0x0010, Back = 0x0020, LeftThumb = 0x0040, RightThumb = 0x0080,
        LeftShoulder = 0x0100, RightShoulder = 0x0200,
        A = 0x1000, B = 0x2000, X = 0x4000, Y = unchecked((short)0x8000)
    }

    public struct Gamepad
    {
        public GamepadButtonFlags Buttons;
        public byte LeftTrigger, RightTrigger;
        public short LeftThumbX, LeftThumbY, RightThumbX, RightThumbY;
    }

    public struct State
    {
        public int PacketNumber;
        public Gamepad Gamepad;
    }

    public struct Vibration
    {
        public ushort LeftMotorSpeed, RightMotorSpeed;
    }

    public class Controller
    {
        private const string PadVariable = "XINPUT_STUB_PAD";
        private readonly UserIndex _index;

        /// <summary>The last vibration any controller was given, or null before the first.</summary>
        public static Vibration? LastVibration { get; private set; }

        public Controller(UserIndex index) => _index = index;

        public bool IsConnected => _index == UserIndex.One && Environment.GetEnvironmentVariable(PadVariable) != null;

        public State GetState()
        {
            var text = IsConnected ? Environment.GetEnvironmentVariable(PadVariable)! : throw new InvalidOperationException("XInput: device not connected.");
            var pad = new Gamepad();
            foreach (var pair in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split(new[] { '=' }, 2);
                var value = kv.Length == 2 ? kv[1].Trim() : throw new FormatException($"{PadVariable}: '{pair}' is not key=value.");
                switch (kv[0].Trim().ToLowerInvariant())
                {
                    case "buttons":
                        foreach (var flag in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                            pad.Buttons |= (GamepadButtonFlags)Enum.Parse(typeof(GamepadButtonFlags), flag.Trim(), true);
                        break;
                    case "lt": pad.LeftTrigger = byte.Parse(value); break;
                    case "rt": pad.RightTrigger = byte.Parse(value); break;
                    case "lx": pad.LeftThumbX = short.Parse(value); break;
                    case "ly": pad.LeftThumbY = short.Parse(value); break;
                    case "rx": pad.RightThumbX = short.Parse(value); break;
                    case "ry": pad.RightThumbY = short.Parse(value); break;
                    default: throw new FormatException($"{PadVariable}: unknown key '{kv[0]}'.");
                }
            }
            return new State { Gamepad = pad };
        }

        public void SetVibration(Vibration vibration) => LastVibration = vibration;
    }
}
