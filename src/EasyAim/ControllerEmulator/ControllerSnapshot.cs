using SharpDX.XInput;
using System;

namespace EasyAim.ControllerEmulator;

/// <summary>The buttons of a controller snapshot, one value per button.</summary>
public enum ControllerButton
{
    A, B, X, Y, LB, RB, Back, Start, Guide, LS, RS, DPadUp, DPadDown, DPadLeft, DPadRight
}

/// <summary>The analog controls of a snapshot: the four stick axes and the two triggers.</summary>
public enum ControllerAxis
{
    LeftStickX, LeftStickY, RightStickX, RightStickY, LeftTrigger, RightTrigger
}

/// <summary>
/// One frame of controller state, in XInput's ranges: sticks -32768..32767, triggers 0..255.
/// </summary>
public struct ControllerSnapshot
{
    public bool A, B, X, Y, LB, RB, Back, Start, Guide, LS, RS, DPadUp, DPadDown, DPadLeft, DPadRight;
    public byte LT, RT;
    public short LeftStickX, LeftStickY, RightStickX, RightStickY;

    /// <summary>XInput's Guide button is not in GamepadButtonFlags; it is bit 0x0400.</summary>
    private const int GuideFlag = 0x0400;

    /// <summary>Map an XInput state read from the physical pad.</summary>
    public static ControllerSnapshot FromXInput(State state)
    {
        var pad = state.Gamepad;
        var flags = pad.Buttons;
        return new ControllerSnapshot
        {
            A = flags.HasFlag(GamepadButtonFlags.A),
            B = flags.HasFlag(GamepadButtonFlags.B),
            X = flags.HasFlag(GamepadButtonFlags.X),
            Y = flags.HasFlag(GamepadButtonFlags.Y),
            LB = flags.HasFlag(GamepadButtonFlags.LeftShoulder),
            RB = flags.HasFlag(GamepadButtonFlags.RightShoulder),
            Back = flags.HasFlag(GamepadButtonFlags.Back),
            Start = flags.HasFlag(GamepadButtonFlags.Start),
            Guide = ((int)flags & GuideFlag) != 0,
            LS = flags.HasFlag(GamepadButtonFlags.LeftThumb),
            RS = flags.HasFlag(GamepadButtonFlags.RightThumb),
            DPadUp = flags.HasFlag(GamepadButtonFlags.DPadUp),
            DPadDown = flags.HasFlag(GamepadButtonFlags.DPadDown),
            DPadLeft = flags.HasFlag(GamepadButtonFlags.DPadLeft),
            DPadRight = flags.HasFlag(GamepadButtonFlags.DPadRight),
            LT = pad.LeftTrigger,
            RT = pad.RightTrigger,
            LeftStickX = pad.LeftThumbX,
            LeftStickY = pad.LeftThumbY,
            RightStickX = pad.RightThumbX,
            RightStickY = pad.RightThumbY
        };
    }

    public bool GetButton(ControllerButton button) => button switch
    {
        ControllerButton.A => A,
        ControllerButton.B => B,
        ControllerButton.X => X,
        ControllerButton.Y => Y,
        ControllerButton.LB => LB,
        ControllerButton.RB => RB,
        ControllerButton.Back => Back,
        ControllerButton.Start => Start,
        ControllerButton.Guide => Guide,
        ControllerButton.LS => LS,
        ControllerButton.RS => RS,
        ControllerButton.DPadUp => DPadUp,
        ControllerButton.DPadDown => DPadDown,
        ControllerButton.DPadLeft => DPadLeft,
        ControllerButton.DPadRight => DPadRight,
        _ => throw new ArgumentOutOfRangeException(nameof(button))
    };

    public void SetButton(ControllerButton button, bool pressed)
    {
        switch (button)
        {
            case ControllerButton.A: A = pressed; break;
            case ControllerButton.B: B = pressed; break;
            case ControllerButton.X: X = pressed; break;
            case ControllerButton.Y: Y = pressed; break;
            case ControllerButton.LB: LB = pressed; break;
            case ControllerButton.RB: RB = pressed; break;
            case ControllerButton.Back: Back = pressed; break;
            case ControllerButton.Start: Start = pressed; break;
            case ControllerButton.Guide: Guide = pressed; break;
            case ControllerButton.LS: LS = pressed; break;
            case ControllerButton.RS: RS = pressed; break;
            case ControllerButton.DPadUp: DPadUp = pressed; break;
            case ControllerButton.DPadDown: DPadDown = pressed; break;
            case ControllerButton.DPadLeft: DPadLeft = pressed; break;
            case ControllerButton.DPadRight: DPadRight = pressed; break;
            default: throw new ArgumentOutOfRangeException(nameof(button));
        }
    }

    /// <summary>Set a stick axis, or a trigger (clamped to 0..255).</summary>
    public void SetAxis(ControllerAxis axis, short value)
    {
        switch (axis)
        {
            case ControllerAxis.LeftStickX: LeftStickX = value; break;
            case ControllerAxis.LeftStickY: LeftStickY = value; break;
            case ControllerAxis.RightStickX: RightStickX = value; break;
            case ControllerAxis.RightStickY: RightStickY = value; break;
            case ControllerAxis.LeftTrigger: LT = (byte)Math.Clamp((int)value, 0, 255); break;
            case ControllerAxis.RightTrigger: RT = (byte)Math.Clamp((int)value, 0, 255); break;
            default: throw new ArgumentOutOfRangeException(nameof(axis));
        }
    }
}
