/*
 * Decides whether a control keeps the focus after the mouse leaves it. The decision uses how the
 * focus arrived, the last input device and whether a key is down.
 */
namespace NasSync.Core.Status;

/// <summary>Whether to keep the control with the mouse's focus when the mouse has left it.</summary>
public static class FocusHold
{
    /// <summary>How the control got or lost the keyboard focus.</summary>
    public enum Came
    {
        Unfocused,

        Pointer,

        Keyboard,

        /// <summary>
        /// Programmatic focus holds just like keyboard focus; Unfocused and Pointer never hold.
        /// </summary>
        Programmatic,
    }

    /// <summary>What the keyboard is working with.</summary>
    public enum Device
    {
        None,

        Mouse,

        Touch,

        Pen,

        Keyboard,

        /// <summary>
        /// A game controller as the last device blocks holding, whatever way the focus came.
        /// </summary>
        GameController,
    }

    /// <summary>Whether a key is pressed and the keyboard was the last device used.</summary>
    public static bool KeyboardInUse(bool keyPressed, Device last) => keyPressed && last == Device.Keyboard;

    /// <summary>Whether to hold the focus: only when it went by keyboard or programmatically, not from a game controller, and not
    /// while the keyboard is in use.</summary>
    public static bool ShouldHold(Came came, Device last, bool keyPressed)
        => came is Came.Keyboard or Came.Programmatic
           && last != Device.GameController
           && !KeyboardInUse(keyPressed, last);
}
