using System;
using System.Text;
using UnityEngine;

namespace FybCommon;

/// <summary>
/// IL2CPP-safe key polling: once a legacy Input read throws, every later read falls back to the
/// new Input System.
/// </summary>
internal static class Keys
{
    /// <summary>
    /// This switch only goes one way. Once set, the legacy Input class is never tried again.
    /// </summary>
    private static bool _legacyBroken;

    /// <summary>
    /// While set, the hotkey reads (Down, Held) return false. Mouse buttons stay live.
    /// </summary>
    public static bool Suppressed;

    /// <summary>
    /// Matching is case-insensitive on the trimmed name. Null, blank, numeric or unknown names give
    /// the fallback.
    /// </summary>
    public static KeyCode Parse(string name, KeyCode fallback)
        => string.IsNullOrWhiteSpace(name) || int.TryParse(name, out _) || !Enum.TryParse<KeyCode>(name.Trim(), true, out var k) ? fallback : k;

    public static bool Down(KeyCode key) => !Suppressed && RawDown(key);
    public static bool Held(KeyCode key) => !Suppressed && RawHeld(key);

    /// <summary>Raw key read that ignores Suppressed.</summary>
    public static bool RawDown(KeyCode key)
    {
        // The read that throws falls through to the new Input System on the same call, so that
        // frame's press is not lost.
        if (!_legacyBroken) { try { return UnityEngine.Input.GetKeyDown(key); } catch { _legacyBroken = true; } }
        return Control(key)?.wasPressedThisFrame ?? false;
    }
    public static bool RawHeld(KeyCode key)
    {
        if (!_legacyBroken) { try { return UnityEngine.Input.GetKey(key); } catch { _legacyBroken = true; } }
        return Control(key)?.isPressed ?? false;
    }

    public static bool MouseDown(int button)
    {
        if (!_legacyBroken) { try { return UnityEngine.Input.GetMouseButtonDown(button); } catch { _legacyBroken = true; } }
        try
        {
            var m = UnityEngine.InputSystem.Mouse.current;
            // The fallback knows only two buttons: 0 is left, and any other number reads the right
            // button.
            return m != null && (button == 0 ? m.leftButton.wasPressedThisFrame : m.rightButton.wasPressedThisFrame);
        }
        catch { return false; }
    }

    /// <summary>This frame's typed characters.
    /// Legacy path: Input.inputString. New Input System path: letters, digits, space, minus,
    /// apostrophe, period and backspace.</summary>
    public static string Typed(bool shift)
    {
        if (!_legacyBroken) { try { return UnityEngine.Input.inputString ?? ""; } catch { _legacyBroken = true; } }
        var sb = new StringBuilder();
        // KeyCode.A to Z are consecutive, so 'c' maps to KeyCode.A + 2.
        for (char c = 'a'; c <= 'z'; c++)
            if (RawDown((KeyCode)((int)KeyCode.A + (c - 'a')))) sb.Append(shift ? char.ToUpperInvariant(c) : c);
        for (int d = 0; d <= 9; d++)
            if (RawDown((KeyCode)((int)KeyCode.Alpha0 + d))) sb.Append(shift ? ")!@#$%^&*("[d] : (char)('0' + d));
        if (RawDown(KeyCode.Space)) sb.Append(' ');
        if (RawDown(KeyCode.Minus)) sb.Append('-');
        if (RawDown(KeyCode.Quote)) sb.Append('\'');
        if (RawDown(KeyCode.Period)) sb.Append('.');
        // Backspace is sent as '\b', as in the legacy inputString.
        if (RawDown(KeyCode.Backspace)) sb.Append('\b');
        return sb.ToString();
    }

    private static UnityEngine.InputSystem.Controls.KeyControl Control(KeyCode key)
    {
        try
        {
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb == null) return null;
            // For example, Alpha5 becomes Digit5 and Keypad7 becomes Numpad7. A name with no
            // matching Key returns null, and callers read that as not pressed.
            string n = key.ToString();
            // New Input System names differ on digits and two odd-shape keys.
            if (n.StartsWith("Alpha")) n = "Digit" + n.Substring(5);
            else if (n == "Return") n = "Enter";
            else if (n == "KeypadEnter") n = "NumpadEnter";
            // New Input System calls the numpad keys Numpad0-9, not Keypad0-9.
            else if (n.StartsWith("Keypad")) n = "Numpad" + n.Substring(6);
            return Enum.TryParse<UnityEngine.InputSystem.Key>(n, true, out var k) ? kb[k] : null;
        }
        catch { return null; }
    }
}
