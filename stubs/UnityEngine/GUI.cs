// Stand-in for Unity's immediate-mode GUI, input and the math types it uses. A plain stand-in: it draws nothing,
// but takes the host's mouse events as Unity's controls do and keeps the labels of the latest repaint in Engine.Labels.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
    }

    public struct Quaternion
    {
        public static Quaternion identity { get { return new Quaternion(); } }
    }

    /// <summary>Only translation and scale: GUI matrices here are never rotated.</summary>
    public struct Matrix4x4
    {
        private Vector3 _translation, _scale;

        public static Matrix4x4 identity { get { return TRS(Vector3.zero, Quaternion.identity, new Vector3(1f, 1f, 1f)); } }

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) { return new Matrix4x4 { _translation = pos, _scale = s }; }

        internal Vector2 MultiplyPoint(Vector2 point) { return new Vector2(point.x * _scale.x + _translation.x, point.y * _scale.y + _translation.y); }

        internal Vector2 InverseMultiplyPoint(Vector2 point) { return new Vector2((point.x - _translation.x) / _scale.x, (point.y - _translation.y) / _scale.y); }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public float xMax { get { return x + width; } }
        public float yMax { get { return y + height; } }

        public bool Contains(Vector2 point) { return point.x >= x && point.x < xMax && point.y >= y && point.y < yMax; }
    }

    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }

        public bool Equals(Color other) { return r == other.r && g == other.g && b == other.b && a == other.a; }
        public override bool Equals(object other) { return other is Color && Equals((Color)other); }
        public override int GetHashCode() { return r.GetHashCode() ^ g.GetHashCode() << 2 ^ b.GetHashCode() >> 2 ^ a.GetHashCode() >> 1; }
        public static bool operator ==(Color lhs, Color rhs) { return lhs.Equals(rhs); }
        public static bool operator !=(Color lhs, Color rhs) { return !lhs.Equals(rhs); }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed values that the host may assign; Unity's report the window size and
        /// can't be set.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public enum EventType { MouseDown, MouseUp, MouseDrag, ScrollWheel, Repaint, Used }

    public enum KeyCode { LeftControl, RightControl }

    public sealed class Event
    {
        private Vector2 _screenPosition;

        public static Event current { get; set; }

        public EventType type;
        public int button;
        public bool control;
        /// <summary>The wheel's movement, for ScrollWheel.</summary>
        public Vector2 delta;

        /// <summary>The host gives it in screen pixels; the code reads it in the space of GUI.matrix and the open scroll views.</summary>
        public Vector2 mousePosition { get { return GUI.ToLocal(_screenPosition); } set { _screenPosition = value; } }

        internal Vector2 screenPosition { get { return _screenPosition; } }

        public void Use() { type = EventType.Used; }
    }

    public static class Input
    {
        /// <summary>What the host holds down.</summary>
        public static readonly HashSet<KeyCode> HeldKeys = new HashSet<KeyCode>();
        public static readonly HashSet<int> HeldMouseButtons = new HashSet<int>();

        public static bool GetKey(KeyCode key) { return HeldKeys.Contains(key); }
        public static bool GetMouseButton(int button) { return HeldMouseButtons.Contains(button); }
    }

    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        public static readonly Texture2D whiteTexture = new Texture2D();
    }

    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleLeft, MiddleCenter }
    public enum TextClipping { Overflow, Clip }

    public sealed class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            clipping = other.clipping;
            normal = Copy(other.normal);
            hover = Copy(other.hover);
            active = Copy(other.active);
        }

        public static GUIStyle none { get { return new GUIStyle(); } }

        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState();

        private static GUIStyleState Copy(GUIStyleState state) { return new GUIStyleState { background = state.background, textColor = state.textColor }; }
    }

    public sealed class GUISkin
    {
        public GUIStyle box = new GUIStyle(), button = new GUIStyle(), label = new GUIStyle();
    }

    public sealed class GUIContent
    {
        public static GUIContent none { get { return new GUIContent(); } }
    }

    public static class GUI
    {
        /// <summary>Each open scroll view: where its content's origin lies in the GUI space outside it, and its screen rect.</summary>
        private static readonly Stack<KeyValuePair<Vector2, Rect>> Views = new Stack<KeyValuePair<Vector2, Rect>>();

        public static Matrix4x4 matrix { get; set; }
        public static Color color { get; set; }
        public static bool enabled { get; set; }
        public static GUISkin skin { get; private set; }

        static GUI() { skin = new GUISkin(); Reset(); }

        /// <summary>Unity starts every OnGUI call with these.</summary>
        internal static void Reset()
        {
            matrix = Matrix4x4.identity;
            color = Color.white;
            enabled = true;
            Views.Clear();
        }

        private static Vector2 Origin { get { return Views.Count == 0 ? new Vector2(0f, 0f) : Views.Peek().Key; } }

        internal static Vector2 ToLocal(Vector2 screen) { return matrix.InverseMultiplyPoint(screen) - Origin; }

        private static Rect ToScreen(Rect rect)
        {
            var min = matrix.MultiplyPoint(new Vector2(rect.x, rect.y) + Origin);
            var max = matrix.MultiplyPoint(new Vector2(rect.xMax, rect.yMax) + Origin);
            return new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
        }

        /// <summary>An unused left-button mouse event inside the rect and inside the innermost open scroll view.</summary>
        private static bool Hits(Rect rect, params EventType[] types)
        {
            var e = Event.current;
            return Array.IndexOf(types, e.type) >= 0 && e.button == 0 && rect.Contains(e.mousePosition) &&
                (Views.Count == 0 || Views.Peek().Value.Contains(e.screenPosition));
        }

        /// <summary>
        /// Draws and records nothing, so textures never appear in Engine.Labels.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }

        /// <summary>A repaint keeps the label with its screen rect, unless a scroll view hides it.</summary>
        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (Event.current.type != EventType.Repaint) { return; }
            var screen = ToScreen(position);
            // A label that the view only partly covers is kept with its full rect, not clipped to
            // the view as Unity draws it.
            if (Views.Count > 0 && !Overlaps(Views.Peek().Value, screen)) { return; }
            Engine.Labels.Add(new KeyValuePair<string, Rect>(text, screen));
        }

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            // Fires on the press itself and ignores GUI.enabled, whereas a Unity button fires on
            // release over it and does nothing while GUI.enabled is false.
            if (!Hits(position, EventType.MouseDown)) { return false; }
            Event.current.Use();
            return true;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            // Only events inside the rect move the slider, so a drag that leaves it stops, whereas
            // Unity holds the slider until release. GUI.enabled is ignored. The whole width maps
            // linearly: for x=100 and width 200, a mouse at 150 with range 0 to 10 gives 2.5.
            if (!Hits(position, EventType.MouseDown, EventType.MouseDrag)) { return value; }
            Event.current.Use();
            return leftValue + (rightValue - leftValue) * Mathf.Clamp01((Event.current.mousePosition.x - position.x) / position.width);
        }

        /// <summary>A wheel over the view moves the scroll position, kept within the content.</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            var e = Event.current;
            if (e.type == EventType.ScrollWheel && position.Contains(e.mousePosition))
            {
                scrollPosition += e.delta;
                e.Use();
            }
            // The always-show flags are ignored and no scrollbars take clicks, so the wheel is the
            // only input. The limit is the content size less the view size: content 600 high in a
            // view 200 high allows y from 0 to 400.
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height));
            Views.Push(new KeyValuePair<Vector2, Rect>(Origin + new Vector2(position.x, position.y) - scrollPosition, ToScreen(position)));
            return scrollPosition;
        }

        public static void EndScrollView() { Views.Pop(); }

        private static bool Overlaps(Rect a, Rect b) { return a.x < b.xMax && b.x < a.xMax && a.y < b.yMax && b.y < a.yMax; }
    }
}
