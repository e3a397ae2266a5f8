/*
 * Holds a set of controller buttons sorted by enum value, so combos built in any order compare and
 * hash as equal. A combo counts as active only when every one of its buttons is pressed in the
 * given snapshot.
 */
using System;
using System.Linq;

namespace EasyAim.ControllerEmulator;

/// <summary>
/// Compact representation of simultaneous button presses.
/// Used for shortcuts, macro triggers, and combo detection.
/// </summary>
public struct ButtonCombo : IEquatable<ButtonCombo>
{
    public ControllerButton[] Buttons;

    public ButtonCombo(params ControllerButton[] buttons)
    {
        Buttons = buttons.OrderBy(b => b).ToArray();
    }

    public bool IsActive(ControllerSnapshot snap)
    {
        foreach (var btn in Buttons)
        {
            // One released button is enough to fail, and an empty combo has nothing to check, so
            // it counts as active.
            if (!snap.GetButton(btn)) return false;
        }
        return true;
    }

    public bool Equals(ButtonCombo other)
        => Buttons.SequenceEqual(other.Buttons);

    public override int GetHashCode()
    {
        int hash = 17;
        foreach (var b in Buttons) hash = hash * 31 + (int)b;
        return hash;
    }

    public override bool Equals(object? obj)
        => obj is ButtonCombo other && Equals(other);
}
