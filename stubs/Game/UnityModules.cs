// Stand-in for Unity's modules the mod names: uGUI (UnityEngine.UI), UnityEvents, the new Input System
// (its state is set by the host or a test) and the render pipeline settings (URP's renderer features).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> _listeners = new List<Action>();
        public void AddListener(Action a) => _listeners.Add(a);
        public void Invoke() { foreach (var a in _listeners.ToArray()) a(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic { public Sprite sprite { get; set; } }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public bool supportRichText { get; set; }
    }

    public class Button : MonoBehaviour { public Events.UnityEvent onClick { get; } = new Events.UnityEvent(); }

    public class ScrollRect : MonoBehaviour
    {
        public RectTransform content { get; set; }
        public float scrollSensitivity { get; set; } = 1f;
    }

    public class LayoutElement : MonoBehaviour
    {
        public float preferredHeight { get; set; }
        public float minHeight { get; set; }
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        /// <summary>
        /// Only the names match the Input System's Key. Its numbers differ, because the real enum
        /// counts other keys such as Tab in between.
        /// </summary>
        None, Space, Enter, Quote, Minus, Period, Backspace,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        NumpadEnter, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
    }

    public class Keyboard
    {
        private readonly Dictionary<Key, Controls.KeyControl> _keys = new Dictionary<Key, Controls.KeyControl>();
        /// <summary>
        /// Keyboard.current here, like Mouse.current, is always one shared device and never null.
        /// In the Input System each is null while no such device is connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public Controls.KeyControl this[Key k] => _keys.TryGetValue(k, out var c) ? c : _keys[k] = new Controls.KeyControl();
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public Controls.ButtonControl leftButton { get; } = new Controls.ButtonControl();
        public Controls.ButtonControl rightButton { get; } = new Controls.ButtonControl();
        public Controls.Vector2Control position { get; } = new Controls.Vector2Control();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private int _pressedFrame = -1;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => _pressedFrame == Time.frameCount;
        /// <summary>Presses the control this frame; it stays pressed until Release.</summary>
        public void Press() { _pressedFrame = Time.frameCount; isPressed = true; }
        public void Release() => isPressed = false;
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control
    {
        private Vector2 _value;
        public Vector2 ReadValue() => _value;
        public void Set(Vector2 v) => _value = v;
    }
}

namespace UnityEngine.Rendering
{
    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<ScriptableRendererData> m_RendererDataList;
    }

    public class ScriptableRendererData : ScriptableObject
    {
        public Il2CppSystem.Collections.Generic.List<ScriptableRendererFeature> rendererFeatures = new Il2CppSystem.Collections.Generic.List<ScriptableRendererFeature>();
    }

    public class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;
        public void SetActive(bool on) => isActive = on;
    }
}
