using UnityEngine;

namespace FybCommon;

/// <summary>
/// IMGUI drawing for an add-on's OnGUI. Under IL2CPP the GUI's own mouse events are not to be
/// trusted, so Capture reads the click in Update and the same frame's OnGUI answers it.
/// </summary>
internal static class Ui
{
    private static GUIStyle _label;

    /// <summary>The frame of the captured click, -1 when there is none or it was used.</summary>
    private static int _clickFrame = -1;
    private static Vector2 _click;

    /// <summary>One call from Update each frame.</summary>
    public static void Capture()
    {
        _clickFrame = -1;
        if (!Keys.MouseDown(0)) return;
        Vector2 at;
        // The legacy mouse position throws where only the new Input System runs.
        try { var m = Input.mousePosition; at = new Vector2(m.x, m.y); }
        catch { at = UnityEngine.InputSystem.Mouse.current.position.ReadValue(); }
        // GUI space counts y down from the top of the screen.
        _click = new Vector2(at.x, Screen.height - at.y);
        _clickFrame = Time.frameCount;
    }

    /// <summary>A white texture drawn under GUI.color, which is put back after.</summary>
    public static void Fill(Rect r, Color c)
    {
        var old = GUI.color;
        GUI.color = c;
        GUI.DrawTexture(r, Texture2D.whiteTexture);
        GUI.color = old;
    }

    /// <summary>The four edges of r, t thick, inside r.</summary>
    public static void Frame(Rect r, Color c, float t)
    {
        Fill(new Rect(r.x, r.y, r.width, t), c);
        Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
        Fill(new Rect(r.x, r.y + t, t, r.height - 2f * t), c);
        Fill(new Rect(r.xMax - t, r.y + t, t, r.height - 2f * t), c);
    }

    /// <summary>One cached label style, set to what each call asks for; rich text is on.</summary>
    public static void Text(Rect r, string s, int size, Color c, TextAnchor a, bool bold, bool wrap)
    {
        if (_label == null) _label = new GUIStyle(GUI.skin.label) { richText = true };
        _label.fontSize = size;
        _label.normal.textColor = c;
        _label.alignment = a;
        _label.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
        _label.wordWrap = wrap;
        GUI.Label(r, s, _label);
    }

    /// <summary>True once when enabled and this frame's captured click falls inside r.</summary>
    public static bool Button(Rect r, string label, bool enabled, bool selected, int size)
    {
        var box = selected ? new Color(0.22f, 0.4f, 0.24f, 0.95f) : new Color(0.12f, 0.13f, 0.12f, 0.95f);
        if (!enabled) box.a *= 0.5f;
        Fill(r, box);
        Frame(r, enabled ? new Color(0.72f, 0.85f, 0.7f) : Color.gray, 1f);
        Text(r, label, size, enabled ? Color.white : Color.gray, TextAnchor.MiddleCenter, true, false);
        if (!enabled || _clickFrame != Time.frameCount || !r.Contains(_click)) return false;
        _clickFrame = -1;
        return true;
    }
}
