/*
 * Named keys and combinable modifier flags for key-send actions.
 */
using System;

namespace IxraRia.UiAutomation;

public enum UiKey
{
    Enter,
    Tab,
    Escape,
    Space,
    Backspace,
    Delete,
    Left,
    Right,
    Up,
    Down,
    Home,
    End,
    PageUp,
    PageDown,
}

/// <summary>
/// Each modifier is its own bit, so Control | Shift is 3.
/// </summary>
[Flags]
public enum UiKeyModifier
{
    None = 0,
    Control = 1,
    Shift = 2,
    Alt = 4,
    Meta = 8,
}
