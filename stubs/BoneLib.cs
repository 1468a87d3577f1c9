// Stand-in for BoneLib, the modding library the host game loads: not the real library. It holds
// the level-load event the host raises, the player's rig and hands, the BoneMenu pages and
// elements (which keep their names, values and callbacks so a host can press and change them),
// its dialog, and a notifier that prints.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public struct LevelInfo { public string title; }

    public static class Hooking
    {
        public static event Action<LevelInfo> OnLevelLoaded;
        /// <summary>Raised by the host when a level has loaded.</summary>
        public static void RaiseLevelLoaded(LevelInfo info) => OnLevelLoaded?.Invoke(info);
        public static void ClearLevelLoaded() => OnLevelLoaded = null;
    }

    public static class Player
    {
        // Set by the host when it builds the rig.
        public static RigManager RigManager { get; set; }
        public static Hand LeftHand { get; set; }
        public static Hand RightHand { get; set; }
        public static Transform Head { get; set; }
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        public string ElementName { get; set; }
        public Color ElementColor { get; set; }
        public string Tooltip { get; private set; }
        protected Element(string name, Color color) { ElementName = name; ElementColor = color; }
        public void SetTooltip(string text) { Tooltip = text; }
    }

    public sealed class BoolElement : Element
    {
        bool _value;
        readonly Action<bool> _callback;
        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color) { _value = value; _callback = callback; }
        /// <summary>Setting the value by code does not run the callback.</summary>
        public bool Value { get => _value; set => _value = value; }
        /// <summary>What the player does: flips the toggle and runs its callback.</summary>
        public void Toggle() { _value = !_value; _callback?.Invoke(_value); }
    }

    public sealed class FloatElement : Element
    {
        float _value;
        readonly Action<float> _callback;
        public float Increment { get; }
        public float MinValue { get; }
        public float MaxValue { get; }
        public FloatElement(string name, Color color, float start, float increment, float min, float max, Action<float> callback) : base(name, color)
        { _value = start; Increment = increment; MinValue = min; MaxValue = max; _callback = callback; }
        public float Value { get => _value; set => _value = value; }
        /// <summary>What the player does: moves the slider, clamped to its range, and runs its callback.</summary>
        public void Change(float v) { _value = Mathf.Clamp(v, MinValue, MaxValue); _callback?.Invoke(_value); }
    }

    public sealed class FunctionElement : Element
    {
        readonly Action _callback;
        public FunctionElement(string name, Color color, Action callback) : base(name, color) { _callback = callback; }
        /// <summary>What the player does: presses the button.</summary>
        public void Press() => _callback?.Invoke();
    }

    public sealed class Page : Element
    {
        public static Page Root { get; } = new Page("Root", Color.white);
        public List<Element> Elements { get; } = new();
        Page(string name, Color color) : base(name, color) { }

        T Add<T>(T e) where T : Element { Elements.Add(e); return e; }
        public Page CreatePage(string name, Color color) => Add(new Page(name, color));
        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) => Add(new BoolElement(name, color, value, callback));
        public FloatElement CreateFloat(string name, Color color, float start, float increment, float min, float max, Action<float> callback) =>
            Add(new FloatElement(name, color, start, increment, min, max, callback));
        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));

        /// <summary>The first element of this page with that name, or null.</summary>
        public T Find<T>(string name) where T : Element
        {
            foreach (var e in Elements) if (e is T t && e.ElementName == name) return t;
            return null;
        }
    }

    public sealed class Dialog
    {
        public string Title, Message;
        public Action Confirm, Deny;
    }

    public static class Menu
    {
        /// <summary>The dialog on screen, for the host to answer.</summary>
        public static Dialog Open { get; private set; }

        public static void DisplayDialog(string title, string message, Texture2D icon, Action confirm, Action deny)
        {
            Open = new Dialog { Title = title, Message = message, Confirm = confirm, Deny = deny };
            Console.WriteLine("[BoneMenu] dialog: " + title + ": " + message);
        }

        /// <summary>What the player does: answers the open dialog.</summary>
        public static void Answer(bool yes)
        {
            var d = Open; Open = null;
            if (d == null) return;
            (yes ? d.Confirm : d.Deny)?.Invoke();
        }
    }

    public sealed class Texture2D { }
}

namespace BoneLib.Notifications
{
    public enum NotificationType { Information, Warning, Error, Success }

    public sealed class NotificationText
    {
        public string Text { get; }
        public NotificationText(string text) { Text = text; }
        public override string ToString() => Text;
    }

    public sealed class Notification
    {
        public NotificationText Title { get; set; }
        public NotificationText Message { get; set; }
        public float PopupLength { get; set; } = 2f;
        public NotificationType Type { get; set; }
    }

    public static class Notifier
    {
        /// <summary>Every notification sent, for the host to read back.</summary>
        public static readonly List<Notification> Sent = new();
        public static void Send(Notification n)
        {
            Sent.Add(n);
            Console.WriteLine("[Notifier] " + n.Type + ": " + n.Title + ": " + n.Message);
        }
    }
}
