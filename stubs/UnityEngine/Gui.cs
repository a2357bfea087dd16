// Stand-in for the Unity host (not Unity's code): immediate-mode GUI, events, screen and textures.
// Nothing is rendered. Each Repaint pass records what is drawn (kind, text, screen rect) in
// GUI.Drawn, and a MouseDown/MouseUp event at a point clicks whatever control holds that point,
// so a host or a test can read the screen and press buttons.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Builds immediate-mode GUI state for each event passed to GUI.BeginPass. That call resets the
    /// matrix, the offsets, the colors, enabled and changed, and clears Drawn on a Repaint. Each
    /// control records itself through Record, and buttons and toggles then test for a click through
    /// Clicked. BeginGroup and BeginScrollView push the current offset onto a stack that the
    /// matching End call pops. ToScreen and ToLocal combine that offset with GUI.matrix, which
    /// RotateAroundPivot extends, so recorded rects and Event.mousePosition share one space.
    /// </summary>
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout, Used, Ignore }
    public enum KeyCode { None, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, F1 = 282 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public sealed class Event
    {
        public EventType type;
        /// <summary>Where the pointer is on the screen; mousePosition gives it in the current GUI space.</summary>
        public Vector2 screenMouse;
        public int button;
        public KeyCode keyCode;
        public char character;
        public Vector2 delta;
        public int clickCount = 1;
        public bool shift;
        public static Event current = new Event { type = EventType.Layout };
        public Vector2 mousePosition { get => GUI.ToLocal(screenMouse); set => screenMouse = value; }
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag || type == EventType.MouseMove;
        public void Use() => type = EventType.Used;
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed at 1920 by 1080 in this stub, whereas Unity reports the real window
        /// size.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Cursor { public static bool visible = true; }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    /// <summary>Holds its pixels in memory; nothing is uploaded anywhere.</summary>
    public sealed class Texture2D : Texture
    {
        private readonly Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height;
            pixels = new Color[width * height];
        }
        private static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4); white.SetPixels(Fill(16, Color.white)); }
                return white;
            }
        }
        private static Color[] Fill(int n, Color c) { var a = new Color[n]; for (int i = 0; i < n; i++) a[i] = c; return a; }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        /// <summary>
        /// Out-of-range coordinates are always clamped here and wrapMode is ignored, while Unity
        /// clamps or repeats them according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        public Color[] GetPixels() => (Color[])pixels.Clone();
        /// <summary>
        /// Both Apply overloads are empty here, whereas in Unity Apply uploads changed pixels to
        /// the GPU; in this stub pixels are only ever read from memory.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    public sealed class Font : Object { }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
    }

    public sealed class GUIContent
    {
        public string text = "";
        public Texture image;
        public string tooltip = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip; }
        public static GUIContent none => new GUIContent("");
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(),
            focused = new GUIStyleState(), onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText;
        public TextClipping clipping;
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset(), overflow = new RectOffset();
        public float fixedWidth, fixedHeight;
        public bool stretchWidth = true, stretchHeight;
        public Vector2 contentOffset;
        public Font font;
        public string name = "";

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive);
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            richText = other.richText; clipping = other.clipping; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            padding = Copy(other.padding); margin = Copy(other.margin); border = Copy(other.border); overflow = Copy(other.overflow);
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight; contentOffset = other.contentOffset; font = other.font; name = other.name;
        }
        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background };
        private static RectOffset Copy(RectOffset r) => new RectOffset(r.left, r.right, r.top, r.bottom);
        public static GUIStyle none => new GUIStyle();
        /// <summary>
        /// In this stub the conversion gives a blank style that carries only the name, while Unity
        /// looks the name up in the current GUI.skin.
        /// </summary>
        public static implicit operator GUIStyle(string name) => new GUIStyle { name = name };

        private float Size => fontSize > 0 ? fontSize : 13f;
        private static string Plain(string s) => System.Text.RegularExpressions.Regex.Replace(s ?? "", "<[^>]+>", "");

        /// <summary>A measure from the font size: each character is 0.55 of it wide, each line 1.3 of it high.</summary>
        public Vector2 CalcSize(GUIContent c)
        {
            string[] lines = Plain(c.text).Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * Size * 0.55f + padding.horizontal, lines.Length * Size * 1.3f + padding.vertical);
        }
        public float CalcHeight(GUIContent c, float width)
        {
            float perLine = Math.Max(1f, (width - padding.horizontal) / (Size * 0.55f));
            int lines = 0;
            foreach (string l in Plain(c.text).Split('\n')) lines += wordWrap ? Math.Max(1, (int)Math.Ceiling(l.Length / perLine)) : 1;
            return lines * Size * 1.3f + padding.vertical;
        }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label = new GUIStyle { wordWrap = true, name = "label" };
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter, name = "button" };
        public GUIStyle box = new GUIStyle { alignment = TextAnchor.UpperCenter, name = "box" };
        public GUIStyle textField = new GUIStyle { name = "textfield" };
        public GUIStyle toggle = new GUIStyle { name = "toggle" };
        public GUIStyle window = new GUIStyle { name = "window" };
        public Font font;
    }

    /// <summary>One control drawn in a Repaint pass, in screen coordinates.</summary>
    public sealed class GuiItem
    {
        public string kind, text;
        public Rect rect;
        public bool enabled;
        public override string ToString() => kind + " '" + text + "' " + rect;
    }

    public static class GUI
    {
        public static Color color = Color.white, backgroundColor = Color.white, contentColor = Color.white;
        public static bool enabled = true;
        public static bool changed;
        public static int depth;
        public static GUISkin skin = new GUISkin();
        public static Matrix4x4 matrix = Matrix4x4.identity;
        /// <summary>What the last Repaint pass drew.</summary>
        public static readonly List<GuiItem> Drawn = new List<GuiItem>();
        private static readonly Stack<Vector2> offsets = new Stack<Vector2>();
        private static Vector2 offset;
        private static string textFieldInput;

        /// <summary>Starts an OnGUI pass for one event (the host's side).</summary>
        public static void BeginPass(Event e)
        {
            Event.current = e;
            matrix = Matrix4x4.identity; offset = Vector2.zero; offsets.Clear();
            color = backgroundColor = contentColor = Color.white; enabled = true; changed = false;
            if (e.type == EventType.Repaint) Drawn.Clear();
        }

        /// <summary>The next TextField that is drawn returns this text once (typing, for the host).</summary>
        public static void Type(string text) => textFieldInput = text;

        internal static Vector2 ToLocal(Vector2 screen) => (Vector2)matrix.inverse.MultiplyPoint(screen) - offset;
        internal static Rect ToScreen(Rect r)
        {
            Vector3 a = matrix.MultiplyPoint(new Vector3(r.x + offset.x, r.y + offset.y)), b = matrix.MultiplyPoint(new Vector3(r.xMax + offset.x, r.yMax + offset.y));
            return Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        }
        private static void Record(string kind, Rect r, string text)
        {
            if (Event.current.type == EventType.Repaint) Drawn.Add(new GuiItem { kind = kind, text = text ?? "", rect = ToScreen(r), enabled = enabled });
        }
        /// <summary>
        /// Any MouseUp inside the rect counts as a click here, with no MouseDown needed first and
        /// GUIUtility.hotControl never set, whereas Unity clicks only when the same control took
        /// the MouseDown.
        /// </summary>
        private static bool Clicked(Rect r)
        {
            Event e = Event.current;
            if (!enabled || !r.Contains(e.mousePosition)) return false;
            if (e.type == EventType.MouseDown) { e.Use(); return false; }
            if (e.type != EventType.MouseUp) return false;
            e.Use();
            changed = true;
            return true;
        }

        public static void Label(Rect r, string text) => Record("label", r, text);
        /// <summary>
        /// This overload and every other one taking a GUIStyle ignore the style in this stub,
        /// whereas Unity draws with it.
        /// </summary>
        public static void Label(Rect r, string text, GUIStyle style) => Record("label", r, text);
        public static void Label(Rect r, GUIContent c) => Record("label", r, c.text);
        public static void Label(Rect r, GUIContent c, GUIStyle style) => Record("label", r, c.text);
        public static void Label(Rect r, Texture image) => Record("image", r, image == null ? "" : image.name);
        public static void Box(Rect r, string text) => Record("box", r, text);
        public static void Box(Rect r, string text, GUIStyle style) => Record("box", r, text);
        public static void Box(Rect r, GUIContent c, GUIStyle style) => Record("box", r, c.text);
        public static void Box(Rect r, Texture image) => Record("box", r, "");
        public static void Box(Rect r, Texture image, GUIStyle style) => Record("box", r, "");
        public static bool Button(Rect r, string text) { Record("button", r, text); return Clicked(r); }
        public static bool Button(Rect r, string text, GUIStyle style) { Record("button", r, text); return Clicked(r); }
        public static bool Button(Rect r, GUIContent c) { Record("button", r, c.text); return Clicked(r); }
        public static bool Button(Rect r, GUIContent c, GUIStyle style) { Record("button", r, c.text); return Clicked(r); }
        public static bool Button(Rect r, Texture image) { Record("button", r, ""); return Clicked(r); }
        public static bool Button(Rect r, Texture image, GUIStyle style) { Record("button", r, ""); return Clicked(r); }
        public static bool Toggle(Rect r, bool value, string text) => Toggle(r, value, text, skin.toggle);
        public static bool Toggle(Rect r, bool value, string text, GUIStyle style) { Record("toggle", r, text); return Clicked(r) ? !value : value; }
        public static string TextField(Rect r, string text, int maxLength)
        {
            Record("textfield", r, text);
            if (textFieldInput == null || Event.current.type != EventType.Repaint) return text;
            string typed = textFieldInput.Length > maxLength ? textFieldInput.Substring(0, maxLength) : textFieldInput;
            textFieldInput = null;
            changed = true;
            return typed;
        }
        /// <summary>Only named textures are recorded (as "image"): the plain fills the board tints stay out of the list.</summary>
        public static void DrawTexture(Rect r, Texture image) { if (image != null && !string.IsNullOrEmpty(image.name)) Record("image", r, image.name); }
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode) => DrawTexture(r, image);
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alphaBlend) => DrawTexture(r, image);
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alphaBlend, float aspect) => DrawTexture(r, image);
        /// <summary>
        /// Both overloads are empty, so nothing reaches Drawn, while Unity draws the given texture
        /// region.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords, bool alphaBlend) { }

        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view) => BeginScrollView(position, scroll, view, false, false);
        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view, bool alwaysH, bool alwaysV)
        {
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel && position.Contains(e.mousePosition))
            {
                scroll.y = Mathf.Clamp(scroll.y + e.delta.y * 20f, 0f, Math.Max(0f, view.height - position.height));
                e.Use();
            }
            offsets.Push(offset);
            offset = offset + new Vector2(position.x - scroll.x - view.x, position.y - scroll.y - view.y);
            return scroll;
        }
        public static void EndScrollView() { if (offsets.Count > 0) offset = offsets.Pop(); }
        public static void BeginGroup(Rect r) { offsets.Push(offset); offset = offset + r.position; }
        public static void EndGroup() { if (offsets.Count > 0) offset = offsets.Pop(); }
    }

    /// <summary>
    /// This class is empty in the stub, whereas Unity's GUILayout holds the automatic-layout
    /// controls.
    /// </summary>
    public static class GUILayout { }

    public static class GUIUtility
    {
        public static int hotControl;
        public static Rect ScreenToGUIRect(Rect r) { Vector2 p = GUI.ToLocal(r.position); return new Rect(p.x, p.y, r.width, r.height); }
        public static Rect GUIToScreenRect(Rect r) => GUI.ToScreen(r);
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            Matrix4x4 m = Matrix4x4.TRS(pivot, Quaternion.identity, Vector3.one) * Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0, 0, angle), Vector3.one)
                          * Matrix4x4.TRS(-(Vector3)pivot, Quaternion.identity, Vector3.one);
            GUI.matrix = m * GUI.matrix;
        }
    }
}
