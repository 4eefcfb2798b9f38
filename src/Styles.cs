/*
 * Builds, once, a shared set of IMGUI styles in a dark-and-gold palette for other code to draw
 * with. Init copies styles from the active GUI.skin, so it must run where GUI.skin is available,
 * such as inside OnGUI, and before any style field is read. A flag makes later calls return at
 * once, so every caller shares the same style and texture instances. Each background is a small
 * bordered texture from Tex, and several styles reuse the same ones.
 */
using UnityEngine;

namespace RunicInscriptions
{
    internal static class Styles
    {
        /// <summary>
        /// These fields stay null until Init has run.
        /// </summary>
        public static GUIStyle Primary, Window, Header, Label, Small, Value, Text, Button, Toggle, Slider, Thumb, Key, KeyLetter, Well;
        public static GUIStyle Hint, ListItem, ListSelected;

        /// <summary>
        /// Set before any style is built, so if building throws part-way, later calls still return
        /// early and the remaining fields stay null.
        /// </summary>
        private static bool done;

        /// <summary>
        /// Ink is the body text colour and Gold is the accent. The three-argument Color constructor
        /// gives an alpha of 1.
        /// </summary>
        private static readonly Color Ink = new Color(0.92f, 0.88f, 0.80f);
        private static readonly Color Gold = new Color(0.95f, 0.78f, 0.45f);

        public static void Init()
        {
            if (done)
            {
                return;
            }
            done = true;

            // Each texture has its first colour as the inner fill and its second as a one-pixel
            // edge.
            Texture2D frame = Tex(new Color(0.07f, 0.06f, 0.06f, 0.94f), new Color(0.45f, 0.36f, 0.22f, 1f));
            Texture2D well = Tex(new Color(0.02f, 0.02f, 0.03f, 0.9f), new Color(0.30f, 0.25f, 0.18f, 1f));
            Texture2D button = Tex(new Color(0.18f, 0.15f, 0.12f, 1f), new Color(0.40f, 0.32f, 0.20f, 1f));
            Texture2D buttonHover = Tex(new Color(0.27f, 0.22f, 0.16f, 1f), new Color(0.70f, 0.55f, 0.30f, 1f));
            Texture2D buttonOn = Tex(new Color(0.42f, 0.32f, 0.17f, 1f), Gold);
            // Fill and edge are the same colour, so the slider track has no visible frame.
            Texture2D slot = Tex(new Color(0.20f, 0.17f, 0.14f, 1f), new Color(0.20f, 0.17f, 0.14f, 1f));
            Texture2D fill = Tex(Gold, new Color(0.50f, 0.38f, 0.20f, 1f));

            Window = new GUIStyle(GUI.skin.window)
            {
                fontSize = 16,
                fontStyle = FontStyle.Bold,
                padding = new RectOffset(10, 10, 28, 10)
            };
            // The focused and unfocused states share one texture and colour, so the window looks
            // the same whether or not it has focus.
            Window.normal.background = Window.onNormal.background = frame;
            Window.focused.background = Window.onFocused.background = frame;
            Window.normal.textColor = Window.onNormal.textColor =
                Window.focused.textColor = Window.onFocused.textColor = Gold;
            Window.border = new RectOffset(2, 2, 2, 2);

            Header = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                margin = new RectOffset(2, 2, 10, 4)
            };
            Header.normal.textColor = Gold;

            Label = new GUIStyle(GUI.skin.label) { fontSize = 13 };
            Label.normal.textColor = Ink;

            Small = new GUIStyle(Label) { fontSize = 11, wordWrap = true, fontStyle = FontStyle.Italic };
            Small.normal.textColor = new Color(0.75f, 0.70f, 0.62f);

            Value = new GUIStyle(Label) { alignment = TextAnchor.MiddleRight, fontSize = 12 };

            Text = new GUIStyle(GUI.skin.textArea)
            {
                fontSize = 15,
                wordWrap = true,
                padding = new RectOffset(6, 6, 5, 5)
            };
            // Normal, focused and hover share one background, so the text area does not change
            // when hovered or clicked into.
            Text.normal.background = Text.focused.background = Text.hover.background = well;
            Text.border = new RectOffset(2, 2, 2, 2);
            Text.normal.textColor = Text.focused.textColor = Text.hover.textColor = Ink;

            Button = new GUIStyle(GUI.skin.button) { fontSize = 13, border = new RectOffset(2, 2, 2, 2) };
            Button.normal.background = button;
            Button.hover.background = buttonHover;
            Button.active.background = buttonOn;
            // The on states are used when a button acts as a toggle that is on, so a selected
            // toggle looks like a pressed button.
            Button.onNormal.background = Button.onHover.background = Button.onActive.background = buttonOn;
            Button.normal.textColor = Button.hover.textColor = Button.active.textColor = Ink;
            Button.onNormal.textColor = Button.onHover.textColor = Button.onActive.textColor = Color.white;

            // Copies Button after its states are set, so Primary keeps Button's active and on
            // looks and only replaces normal and hover.
            Primary = new GUIStyle(Button) { fontSize = 15, fontStyle = FontStyle.Bold };
            Primary.normal.background = Tex(new Color(0.36f, 0.26f, 0.12f, 1f), Gold);
            Primary.hover.background = buttonOn;
            Primary.normal.textColor = Primary.hover.textColor = Color.white;

            Toggle = new GUIStyle(GUI.skin.toggle) { fontSize = 13 };
            Toggle.normal.textColor = Toggle.hover.textColor = Ink;
            Toggle.onNormal.textColor = Toggle.onHover.textColor = Ink;

            Slider = new GUIStyle(GUI.skin.horizontalSlider)
            {
                fixedHeight = 6f,
                margin = new RectOffset(4, 4, 9, 4),
                border = new RectOffset(1, 1, 1, 1)
            };
            Slider.normal.background = slot;

            // The 16-pixel thumb is taller than the 6-pixel track, so the thumb stands out above
            // and below the track.
            Thumb = new GUIStyle(GUI.skin.horizontalSliderThumb)
            {
                fixedWidth = 10f,
                fixedHeight = 16f,
                border = new RectOffset(1, 1, 1, 1)
            };
            Thumb.normal.background = Thumb.hover.background = Thumb.active.background = fill;

            Key = new GUIStyle(Button) { margin = new RectOffset(1, 1, 1, 1), padding = new RectOffset(0, 0, 0, 0) };
            // Overflow clipping lets a letter draw past a key rect too narrow to hold it.
            KeyLetter = new GUIStyle(Label)
            {
                fontSize = 12,
                alignment = TextAnchor.MiddleCenter,
                padding = new RectOffset(0, 0, 0, 0),
                margin = new RectOffset(0, 0, 0, 0),
                clipping = TextClipping.Overflow
            };
            KeyLetter.normal.textColor = new Color(0.80f, 0.72f, 0.58f);

            Well = new GUIStyle(GUI.skin.box) { border = new RectOffset(2, 2, 2, 2) };
            Well.normal.background = well;

            Hint = new GUIStyle(Label)
            {
                fontSize = 14,
                alignment = TextAnchor.MiddleCenter,
                padding = new RectOffset(12, 12, 6, 6)
            };
            // Fill and edge are the same colour, so the hint sits on an even, translucent black
            // panel.
            Hint.normal.background = Tex(new Color(0f, 0f, 0f, 0.6f), new Color(0f, 0f, 0f, 0.6f));

            ListItem = new GUIStyle(Button)
            {
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(8, 4, 3, 3)
            };
            // Only the normal state is replaced, so a selected item still takes ListItem's hover
            // and active looks.
            ListSelected = new GUIStyle(ListItem);
            ListSelected.normal.background = buttonOn;
            ListSelected.normal.textColor = Color.white;
        }

        private static Texture2D Tex(Color fill, Color edge)
        {
            // HideAndDontSave keeps the texture out of the hierarchy and out of scene unloads.
            // Point filtering stops the edge colour from blending into the fill when the texture
            // is stretched.
            Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Point
            };
            for (int y = 0; y < 4; y++)
            {
                for (int x = 0; x < 4; x++)
                {
                    // Any pixel in the outer row or column gets the edge colour. In the 4x4 grid,
                    // only (1,1), (1,2), (2,1) and (2,2) get the fill.
                    t.SetPixel(x, y, (x == 0 || y == 0 || x == 3 || y == 3) ? edge : fill);
                }
            }
            // Uploads the pixels to the GPU. Without this call, the SetPixel changes would not
            // show.
            t.Apply();
            return t;
        }
    }
}
