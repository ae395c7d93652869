// Stand-in for the S1API modding library: the game's lifecycle events, the bank, phone apps (made by
// the phone when a save loads), a factory of real uGUI GameObject trees and UnityEvent listeners.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace S1API.Lifecycle
{
    public static class GameLifecycle
    {
        public static event Action OnLoadComplete, OnSaveStart, OnPreSceneChange;
        internal static void LoadComplete() => OnLoadComplete?.Invoke();
        internal static void SaveStart() => OnSaveStart?.Invoke();
        internal static void PreSceneChange() => OnPreSceneChange?.Invoke();
    }
}

namespace S1API.Money
{
    public static class Money
    {
        public static float Balance { get; private set; }

        /// <summary>Pays amount * quantity into the bank account (or takes it out when negative), and prints it.</summary>
        public static void CreateOnlineTransaction(string name, float amount, float quantity, string note)
        {
            Balance += amount * quantity;
            Console.WriteLine($"[bank] {amount * quantity:+$#,0;-$#,0;$0} {name} ({note}); balance ${Balance:N0}");
        }
    }
}

namespace S1API.PhoneApp
{
    public abstract class PhoneApp
    {
        private GameObject _container;
        protected abstract string AppName { get; }
        protected abstract string AppTitle { get; }
        protected abstract string IconLabel { get; }
        protected abstract string IconFileName { get; }
        protected virtual Sprite IconSprite => null;
        protected virtual void OnCreated() { }
        protected abstract void OnCreatedUI(GameObject container);
        public bool IsOpen() => _container != null && _container.activeSelf;

        /// <summary>What the phone does for each app when a save loads: the icon on the home screen, then the app's screen.</summary>
        internal void Create(Transform homeScreen, Transform apps)
        {
            Icon = new GameObject(AppName);
            Icon.transform.SetParent(homeScreen, false);
            Icon.AddComponent<Image>().sprite = IconSprite;
            UI.UIFactory.Text("Label", IconLabel, Icon.transform, 14);
            _container = new GameObject(AppTitle);
            _container.transform.SetParent(apps, false);
            _container.SetActive(false);
            OnCreated();
            OnCreatedUI(_container);
        }
        internal GameObject Container => _container;
        internal GameObject Icon { get; private set; }
    }
}

namespace S1API.UI
{
    public static class UIFactory
    {
        private static GameObject Child(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        public static GameObject Panel(string name, Transform parent, Color bg)
        {
            var go = Child(name, parent);
            go.AddComponent<Image>().color = bg;
            return go;
        }

        public static Text Text(string name, string text, Transform parent, int size, TextAnchor anchor = TextAnchor.UpperLeft, FontStyle style = FontStyle.Normal)
        {
            // The anchor and style arguments are ignored here, so every text keeps the default
            // alignment and font style, whereas S1API applies them to the Text.
            var t = Child(name, parent).AddComponent<Text>();
            t.text = text; t.fontSize = size;
            return t;
        }

        public static RectTransform ScrollableVerticalList(string name, Transform parent, out ScrollRect scroll)
        {
            var go = Child(name, parent);
            scroll = go.AddComponent<ScrollRect>();
            scroll.content = (RectTransform)Child("Content", Child("Viewport", go.transform).transform).transform;
            return scroll.content;
        }

        public static (GameObject, Button, Text) ButtonWithLabel(string name, string label, Transform parent, Color bg, float width, float height)
        {
            var go = Panel(name, parent, bg);
            ((RectTransform)go.transform).sizeDelta = new Vector2(width, height);
            return (go, go.AddComponent<Button>(), Text("Label", label, go.transform, 16, TextAnchor.MiddleCenter));
        }
    }
}

namespace S1API.Utils
{
    public static class EventHelper
    {
        public static void AddListener(Action listener, UnityEvent unityEvent) => unityEvent.AddListener(listener);
    }
}
