/*
 * Runs the in-game panel for rune inscriptions and the keyboard-and-crosshair placing mode that
 * goes with it. Each frame, Update follows the level and character and handles keys. Aim then
 * casts the crosshair ray through Pose to get a position and rotation. Sync either edits the
 * selected inscription in place or moves a ghost preview to that pose. OnGUI draws the scaled
 * window, the crosshair, the banner and the hint line, and sends clicks outside the window to the
 * world. RawText, Style, OnSurface and Roll are the shared editing state read by carving, the
 * preview, the ghost and the selected inscription; Select loads an inscription into that state,
 * and Deselect saves it and lets it go.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace RunicInscriptions
{
    /// <summary>
    /// The panel a player opens to carve runes: type the text, set how it looks, then place it
    /// in the world from the crosshair. Inscriptions already carved here can be picked,
    /// edited live, moved or erased.
    /// </summary>
    internal class RuneWindow : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it refers to the last RuneWindow that woke.
        /// </summary>
        public static RuneWindow Instance;
        public bool Open { get; private set; }

        /// <summary>
        /// Extra turn in degrees about the inscription's facing axis, added in Pose. Wheel keeps it
        /// in [-180, 180): 172 turned up by one notch gives 187, which wraps to -173.
        /// </summary>
        internal float Roll;
        /// <summary>
        /// When set, Aim casts this ray instead of the crosshair ray. It still aims while a game
        /// menu has focus in placing.
        /// </summary>
        internal Ray? AimOverride;
        /// <summary>
        /// Preview of a fresh carving, created in Sync at the aimed pose. It is hidden while an
        /// inscription is edited in place and destroyed on Close.
        /// </summary>
        InscriptionView ghost;
        InscriptionView selected;
        bool moving;
        /// <summary>
        /// Normalized text, mode and style fields from the last Sync. Setting it to null makes the
        /// next Sync treat everything as changed.
        /// </summary>
        string lastSignature;
        internal Vector2 scroll;
        Vector2 listScroll;
        /// <summary>
        /// When true, Quoted leaves the inscription text out of status messages.
        /// </summary>
        internal static bool Secret;
        bool overWindow;
        bool aimValid;
        Vector3 aimPos;
        Quaternion aimRot;
        float statusUntil;
        /// <summary>
        /// Count of characters in RawText that Normalize left out, refreshed each Sync and reported
        /// under the text box.
        /// </summary>
        int dropped;
        Character character;
        /// <summary>
        /// Scene name and character UID joined by "|", or null while loading or without a local
        /// character. A change in this key is what TrackLevel reacts to.
        /// </summary>
        string levelKey;
        static Texture2D dot;

        internal string RawText = "OUTWARD";
        internal readonly Dictionary<string, Rect> Marks = new Dictionary<string, Rect>();
        internal RuneStyle Style = new RuneStyle();
        internal bool OnSurface = true;
        internal float AirDistance = 3f;
        /// <summary>
        /// Fresh carvings made from this window, newest on top, kept for Undo. Moves and live edits
        /// are not pushed.
        /// </summary>
        readonly Stack<InscriptionView> carved = new Stack<InscriptionView>();
        /// <summary>
        /// Unscaled time of the last unsaved live edit on the selected inscription, or -1 when
        /// nothing is pending. Sync saves once it is more than a second old.
        /// </summary>
        float dirtyAt = -1f;
        /// <summary>The frame placing was left by a right click (or Esc): that click does not act on the world too.</summary>
        int backFrame = -1;
        /// <summary>
        /// Window rect in unscaled GUI units; OnGUI pulls it back on screen after each drag.
        /// </summary>
        internal Rect window = new Rect(30f, 80f, 470f, 760f);
        string status = "";

        /// <summary>
        /// The toolbar index is cast straight to Align, so entry i labels (Align)i.
        /// </summary>
        static readonly string[] AlignNames = { "Left", "Center", "Right" };
        /// <summary>
        /// Index 0 stands for OnSurface true and index 1 for in the air.
        /// </summary>
        static readonly string[] ModeNames = { "On a surface", "In the air" };

        /// <summary>Carving from the crosshair, with the window hidden.</summary>
        public bool Placing => Open && GameInput.Current == GameInput.Mode.Placing;

        /// <summary>
        /// Converts a rect reserved during GUI layout into screen pixels. GUI layout runs with
        /// the UI scale matrix applied, so the rect is mapped through GUIUtility.
        /// </summary>
        static Rect ToScreen(Rect r)
        {
            // Both corners are mapped, so the width and height also carry the UI scale.
            var a = GUIUtility.GUIToScreenPoint(r.min);
            var b = GUIUtility.GUIToScreenPoint(r.max);
            return Rect.MinMaxRect(a.x, a.y, b.x, b.y);
        }

        /// <summary>Records where a named control is on screen.</summary>
        void Mark(string name, Rect r)
        {
            // Layout rects only hold real positions during Repaint; in the Layout pass GetLastRect
            // gives a placeholder.
            if (Event.current.type == EventType.Repaint) Marks[name] = ToScreen(r);
        }
        void Awake() { Instance = this; }

        void Update()
        {
            // Runs first, so a change of level or character closes the window before any key is
            // acted on this frame.
            TrackLevel();

            // Focus only counts in the window view, since no text field is drawn while placing.
            var typing = !Placing && TextFieldFocused();
            // While typing, only a toggle key in F1 to F15 works. A letter key pressed for the
            // text is never taken as the toggle.
            if (Input.GetKeyDown(Plugin.ToggleKey.Value)
                && (!typing || (Plugin.ToggleKey.Value >= KeyCode.F1 && Plugin.ToggleKey.Value <= KeyCode.F15)))
            {
                Toggle();
                return;
            }

            if (!Open) return;

            // With no character, or while a level is loading, there is no camera or UI to work
            // with, so the window shuts.
            if (character == null || NetworkLevelLoader.Instance == null || !NetworkLevelLoader.Instance.IsOverallLoadingDone)
            {
                Close();
                return;
            }

            // The place key flips between placing and the window. OnGUI swallows the same key so
            // it never reaches the text area.
            if (Input.GetKeyDown(Plugin.PlaceKey.Value))
            {
                if (Placing) StartEditing(); else StartPlacing();
            }
            else if (Placing)
            {
                PlacingInput();
            }
            else if (Input.GetKeyDown(KeyCode.Escape))
            {
                // The first Escape only takes focus off the text field; a second one closes the
                // window.
                if (typing) GUIUtility.keyboardControl = 0; else Close();
            }

            // Checked in both modes and only with the left Control key. It is skipped while a text
            // field has focus, so Ctrl+Z can act inside the text.
            if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.Z) && !typing) Undo();

            // Aim must come before Sync, which reads aimValid, aimPos and aimRot.
            Aim();
            Sync();
        }

        /// <summary>Frees the cursor while the window is open, after the rest of the frame has run.</summary>
        void LateUpdate()
        {
            if (Open && !Placing)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        /// <summary>Back to the window.</summary>
        public void StartEditing()
        {
            if (!Open) return;
            GameInput.Set(GameInput.Mode.Editing, character);
            // Leaving placing during a move cancels it. The inscription stays where it was and
            // stays selected.
            if (moving) { moving = false; }
        }

        /// <summary>Carve from the keyboard, looking through the world (no window).</summary>
        public void StartPlacing()
        {
            if (!Open) return;
            // Taking focus off the text field keeps the keys pressed while aiming out of it.
            GUIUtility.keyboardControl = 0;
            if (selected != null && !moving) Deselect();   // carving fresh, not editing that one
            GameInput.Set(GameInput.Mode.Placing, character);
            // Forces the next Sync to rebuild the ghost.
            lastSignature = null;
        }

        void PlacingInput()
        {
            // While a game menu has focus, clicks and keys belong to that menu.
            if (character.CharacterUI.IsMenuFocused) return;

            var cam = Cam;
            if (cam == null) return;
            var ray = CentreRay(cam);

            // At most one button or key acts per frame, checked in this order. The wheel below is
            // handled on every frame regardless.
            if (Input.GetMouseButtonDown(0))
            {
                CarveAtAim();
            }
            else if (Input.GetMouseButtonDown(1) || Input.GetKeyDown(KeyCode.Escape))
            {
                // Remembered so WorldEvents, which runs in OnGUI later this same frame once the
                // window is back, ignores this right click instead of picking or deselecting.
                backFrame = Time.frameCount;
                StartEditing();
            }
            else if (Input.GetMouseButtonDown(2))
            {
                // Middle click picks with the crosshair ray, not the mouse pointer, and opens the
                // hit inscription for live editing.
                var hit = Pick(ray);
                if (hit != null)
                {
                    Select(hit);
                    StartEditing();
                }
                else Say("No inscription under the crosshair.");
            }
            else if (Input.GetKeyDown(KeyCode.Delete))
            {
                var hit = Pick(ray);
                if (hit != null) Delete(hit);
                else Say("No inscription under the crosshair.");
            }

            // Only the sign of the wheel delta is passed on, so a small notch and a fast flick
            // both make one step.
            var scroll = Input.mouseScrollDelta.y;
            if (Mathf.Abs(scroll) > 0.01f)
                Wheel(Mathf.Sign(scroll), Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift),
                      Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl));
        }

        /// <summary>From the keyboard: carve where the crosshair is, or put down the one being moved.</summary>
        internal InscriptionView CarveAtAim()
        {
            // Fails with a message that fits the mode when Pose found no spot this frame.
            if (!aimValid) { Say(OnSurface ? "No surface there (or too far)." : "Nowhere to carve."); return null; }

            // Read before CarveAt, because CarveAt clears moving.
            var wasMoving = moving && selected != null;
            var carved = CarveAt(aimPos, aimRot);
            // Parsed as wasMoving || (carved != null && EditAfterCarving). A finished move always
            // returns to the window, a fresh carving only when the option is on, and a failed
            // carve stays in placing.
            if (wasMoving || carved != null && Plugin.EditAfterCarving.Value) StartEditing();
            return carved;
        }

        /// <summary>The point the crosshair is drawn on, in viewport terms.</summary>
        internal static Vector2 AimViewport => new Vector2(0.5f, Plugin.CrosshairHeight.Value);

        static Ray CentreRay(Camera cam)
        {
            // Viewport y counts up from the bottom, so a CrosshairHeight of 0.5 is mid-screen and
            // larger values aim higher.
            return cam.ViewportPointToRay(new Vector3(AimViewport.x, AimViewport.y, 0f));
        }

        void Wheel(float d, bool shift, bool control)
        {
            // Shift scales size by 1.1 per notch up and by 1/1.1 per notch down, so one notch each
            // way returns to the start (1.0, then 1.1, then 1.0). The result is clamped to 0.05 to
            // 5.
            if (shift) { Style.Size = Mathf.Clamp(Style.Size * (d > 0 ? 1.1f : 0.9090909f), 0.05f, 5f); return; }
            // Control changes the in-air distance by 0.25 m per notch, within 0.5 to 20 m.
            if (control) { AirDistance = Mathf.Clamp(AirDistance + d * 0.25f, 0.5f, 20f); return; }
            // Adding 180 before Repeat and taking it off after keeps Roll in [-180, 180).
            Roll = Mathf.Repeat(Roll + d * 15f + 180f, 360f) - 180f;
            // A selected inscription that is not being moved also turns about its own local Z by
            // 15° per notch, and is saved after the usual one-second delay.
            if (selected != null && !moving)
            {
                selected.Data.Rotation *= Quaternion.Euler(0f, 0f, d * 15f);
                selected.Rebuild();
                dirtyAt = Time.unscaledTime;
            }
        }

        /// <summary>A different level or character: show the inscriptions that belong there.</summary>
        void TrackLevel()
        {
            var loader = NetworkLevelLoader.Instance;
            var ch = Plugin.LocalCharacter();
            // The level only counts as present when loading has finished and a local character
            // exists.
            var now = loader != null && loader.IsOverallLoadingDone && ch != null;
            // Keyed by scene and character, so switching characters in the same scene also reloads
            // what is shown.
            var level = now ? SceneManagerHelper.ActiveSceneName + "|" + (string)ch.UID : null;
            if (level == levelKey) return;
            levelKey = level;

            // Anything open belonged to the previous place or character.
            if (Open) Close();

            // The inscriptions of the new level are shown. Leaving a level, or losing the
            // character, clears them instead.
            if (now)
            {
                character = ch;
                InscriptionStore.ShowLevel();
                return;
            }

            character = null;
            InscriptionStore.Clear();
        }

        public void Toggle()
        {
            if (Open) Close(); else Show();
        }

        public void Show()
        {
            if (Open) return;
            // Needs a character with a UI. Opening is refused while a game menu or a dialogue has
            // focus.
            if (character == null || character.CharacterUI == null) return;
            if (character.CharacterUI.IsMenuFocused || character.CharacterUI.IsDialogueInProgress) return;
            Open = true;
            GameInput.Set(GameInput.Mode.Editing, character);
            lastSignature = null;
        }

        public void Close()
        {
            if (!Open) return;
            Open = false;
            // Deselect saves any pending live edit before the window goes.
            Deselect();
            if (ghost != null) Destroy(ghost.gameObject);
            ghost = null;
            moving = false;
            // Input control goes back to the game.
            GameInput.Set(GameInput.Mode.Free, character);
            GUIUtility.keyboardControl = 0;
        }

        /// <summary>True while the player is typing into one of the window's text fields.</summary>
        static bool TextFieldFocused()
        {
            // Any IMGUI control holding keyboard focus counts, not only this window's text area.
            return GUIUtility.keyboardControl != 0;
        }

        /// <summary>The camera that decides where things are.</summary>
        Camera Cam => character?.CharacterCamera?.CameraScript;

        void Aim()
        {
            var cam = Cam;
            aimValid = false;
            if (cam == null) return;
            // While a menu covers the placing view, the aim is left invalid, which hides the
            // ghost. An AimOverride still aims.
            if (Placing && character.CharacterUI.IsMenuFocused && !AimOverride.HasValue) return;

            var ray = AimOverride ?? CentreRay(cam);
            aimValid = Pose(ray, out aimPos, out aimRot);
        }

        /// <summary>
        /// Where the inscription would sit if you fired <paramref name="ray"/> now.
        /// </summary>
        public bool Pose(Ray ray, out Vector3 pos, out Quaternion rot)
        {
            // Defaults for when nothing is hit.
            pos = Vector3.zero; rot = Quaternion.identity;

            var cam = Cam;
            // The camera's forward sets the reading direction on floors and serves as the fallback
            // in the air. Without a camera, the ray's own direction takes its place.
            var forward = cam != null ? cam.transform.forward : ray.direction;

            // On a wall the runes stand upright; on a floor or ceiling they are read along the
            // view. In the air they face the way the ray goes, upright.
            RaycastHit hit;
            if (OnSurface)
            {
                // Fails when nothing lies within MaxDistance along the ray.
                if (!Surface.Cast(ray, Plugin.MaxDistance.Value, out hit)) return false;
                var n = hit.normal;
                Vector3 up;
                // A normal with |y| under 0.7 (less than about 44° off horizontal) is a wall, and
                // world up projected onto it becomes the top of the text. On steeper normals,
                // floors and ceilings, the view direction flattened into the surface becomes the
                // top.
                if (Mathf.Abs(n.y) < 0.7f) up = Vector3.ProjectOnPlane(Vector3.up, n);
                else up = Vector3.ProjectOnPlane(forward, n);
                // Fallback for a near-zero projection, such as looking straight along the normal
                // of a floor.
                if (up.sqrMagnitude < 0.0001f) up = Vector3.ProjectOnPlane(Vector3.forward, n);
                // LookRotation(-n) points local +Z into the surface, so the text faces back out
                // along the normal. Roll then turns it about that axis.
                rot = Quaternion.LookRotation(-n, up.normalized) * Quaternion.Euler(0f, 0f, Roll);
                pos = hit.point;
            }
            else
            {
                // In the air the text faces along the ray flattened onto the horizontal plane, so
                // it stays upright even when aiming up or down.
                var up = Vector3.ProjectOnPlane(ray.direction, Vector3.up);
                // Aiming straight up or down flattens the ray to zero, so the camera's forward is
                // used instead.
                if (up.sqrMagnitude < 0.0001f) up = Vector3.ProjectOnPlane(forward, Vector3.up);
                rot = Quaternion.LookRotation(up.normalized, Vector3.up) * Quaternion.Euler(0f, 0f, Roll);
                // The point sits AirDistance along the ray from its origin.
                pos = ray.GetPoint(AirDistance);
            }
            return true;
        }

        void Sync()
        {
            // The dropped count is refreshed here every frame for the note under the text box.
            var clean = RuneGlyphs.Normalize(RawText, out dropped);
            // The signature joins the normalized text, the mode and the style fields as TextFormat
            // writes them. Any change, a slider drag included, makes it differ from last frame's.
            var sig = clean + "|" + OnSurface + "|" + TextFormat.Fields(Style);
            var changed = sig != lastSignature;
            lastSignature = sig;

            // A selected inscription is edited in place and saved a second after the last change.
            if (selected != null && !moving)
            {
                // The ghost is hidden so only the inscription being edited shows.
                if (ghost != null) ghost.gameObject.SetActive(false);
                if (changed)
                {
                    selected.Data.Text = clean;
                    selected.Data.OnSurface = OnSurface;
                    selected.Data.Style = Style;
                    selected.Rebuild();
                    dirtyAt = Time.unscaledTime;
                }
                // Saves once edits have paused for more than a second, so dragging a slider writes
                // the store once instead of every frame.
                if (dirtyAt > 0 && Time.unscaledTime - dirtyAt > 1f) { InscriptionStore.Save(); dirtyAt = -1; }
                return;
            }

            // Otherwise a ghost shows where the text would be carved.
            if (!aimValid || clean.Trim().Length == 0)
            {
                if (ghost != null) ghost.gameObject.SetActive(false);
                return;
            }

            if (ghost == null)
            {
                // Built with the current text and pose, so no rebuild is needed this frame.
                ghost = InscriptionBuilder.Create(new Inscription { Text = clean, Style = Style, OnSurface = OnSurface, Position = aimPos, Rotation = aimRot }, true);
                changed = false;
            }
            ghost.gameObject.SetActive(true);

            var d = ghost.Data;
            // Moves under 1 mm (squared distance 1e-6) or 0.05° are ignored, so a still crosshair
            // leaves the ghost untouched.
            bool moved = (d.Position - aimPos).sqrMagnitude > 0.000001f || Quaternion.Angle(d.Rotation, aimRot) > 0.05f;

            // A change of look needs a full Rebuild, which also takes the new pose. A pose change
            // alone only moves the ghost.
            if (changed)
            {
                d.Text = clean; d.Style = Style; d.OnSurface = OnSurface; d.Position = aimPos; d.Rotation = aimRot;
                ghost.Rebuild();
            }
            else if (moved)
                ghost.MoveTo(aimPos, aimRot);
        }

        /// <summary>
        /// Carves the text at <paramref name="pos"/>, or puts the inscription being moved there.
        /// </summary>
        public InscriptionView CarveAt(Vector3 pos, Quaternion rot)
        {
            var clean = RuneGlyphs.Normalize(RawText, out _);

            // A move keeps the selected inscription's text and style, which were already edited
            // live. It takes only the new pose and mode, and is saved at once.
            if (moving && selected != null)
            {
                selected.Data.Position = pos;
                selected.Data.Rotation = rot;
                selected.Data.OnSurface = OnSurface;
                selected.Rebuild();
                selected.Kindle();
                InscriptionStore.Save();
                moving = false;
                Gesture(pos);
                Say("Moved.");
                return selected;
            }

            // A fresh carving needs at least one non-blank character.
            if (clean.Trim().Length == 0)
            {
                Say("Nothing to carve: type a text first.");
                return null;
            }

            // The style is cloned so later changes in the window do not reach this inscription.
            var view = InscriptionStore.Add(new Inscription { Text = clean, Position = pos, Rotation = rot, OnSurface = OnSurface, Style = Style.Clone() });
            // When the store returns no view, nothing is pushed for Undo and no gesture is played.
            if (view == null) return null;

            view.Kindle();
            carved.Push(view);
            Gesture(pos);
            Say("Carved" + Quoted(clean) + ".");
            return view;
        }

        /// <summary>Turns the character towards the carving and plays a short cast.</summary>
        void Gesture(Vector3 at)
        {
            // Skipped when the option is off, in combat, outside locomotion or while already
            // casting.
            if (!Plugin.Gesture.Value || character == null || character.InCombat || !character.InLocomotion || character.IsCasting) return;
            try
            {
                // Turns the character only about the vertical. A target within 0.1 m horizontally
                // (squared 0.01) leaves the facing as it is.
                var flat = Vector3.ProjectOnPlane(at - character.transform.position, Vector3.up);
                if (flat.sqrMagnitude > 0.01f)
                    character.transform.rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
                character.SpellCastAnim((Character.SpellCastType)1, (Character.SpellCastModifier)0, 0);
            }
            catch (Exception e) { Plugin.Log.LogDebug("gesture: " + e.Message); }
        }

        /// <summary>
        /// Erases the newest carving left on the stack. Entries whose objects are gone compare
        /// equal to null in Unity and are popped first, so they never count.
        /// </summary>
        public void Undo()
        {
            while (carved.Count > 0 && carved.Peek() == null) carved.Pop();
            if (carved.Count == 0) { Say("Nothing to undo."); return; }

            var last = carved.Pop();
            // The selection is dropped before removal, so nothing keeps editing a removed
            // inscription.
            if (last == selected) Deselect();
            Say("Erased" + Quoted(last.Data.Text) + ".");
            InscriptionStore.Remove(last);
        }

        public void Select(InscriptionView v)
        {
            // Selecting the current one does nothing, and null only deselects, which DrawList uses
            // to toggle a row.
            if (v == selected) return;
            Deselect();
            if (v == null) return;

            selected = v;
            v.SetSelected(true);
            // The window takes over the inscription's text, style and mode, so the text area and
            // sliders now edit it through Sync.
            RawText = v.Data.Text;
            Style = v.Data.Style;
            OnSurface = v.Data.OnSurface;
            // Makes the next Sync write these values back, rebuild and start the save timer.
            lastSignature = null;
            // A new selection starts out edited in place, not being moved.
            moving = false;
        }

        public void Deselect()
        {
            if (selected == null) return;
            selected.SetSelected(false);
            Style = Style.Clone();   // the selected one keeps its own style
            selected = null;
            moving = false;
            // Any pending live edit is saved at once, so the timer is cleared.
            InscriptionStore.Save();
            dirtyAt = -1f;
            lastSignature = null;
        }

        void Delete(InscriptionView v)
        {
            // Detaches the selection like Deselect but without saving, since the inscription is
            // removed next.
            if (v == selected)
            {
                selected.SetSelected(false);
                Style = Style.Clone();
                selected = null;
                moving = false;
            }
            Say("Erased" + Quoted(v.Data.Text) + ".");
            InscriptionStore.Remove(v);
        }

        /// <summary>The nearest inscription of this character that the ray hits, within reach.</summary>
        InscriptionView Pick(Ray ray)
        {
            InscriptionView best = null;
            // Starting at the reach limit ignores anything farther away. On a tie, the one found
            // first stays.
            float bestDistance = Plugin.MaxDistance.Value;
            foreach (var v in InscriptionStore.Views)
            {
                if (v != null && v.Hit(ray, out float distance) && distance < bestDistance)
                {
                    best = v;
                    bestDistance = distance;
                }
            }
            return best;
        }

        public string ExportAll()
        {
            // Saves a pending live edit so it is part of the export.
            if (selected != null) Deselect();
            string path = null;
            try
            {
                // An exception leaves path null, which is reported as a failure below.
                path = Packs.Export();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("export: " + e);
            }
            Say(path == null
                ? "Export failed (see the log)."
                : string.Format("Exported {0} inscription(s) to config\\RunicInscriptions\\Exports\\{1}", InscriptionStore.Total, Path.GetFileName(path)));
            return path;
        }

        void Say(string s)
        {
            status = s;
            // Shown in front of the hint for four seconds of unscaled time.
            statusUntil = Time.unscaledTime + 4f;
        }

        static string Quoted(string s)
        {
            // Empty when Secret is on, so messages read just "Carved." or "Erased.".
            return Secret ? "" : " \"" + Short(s) + "\"";
        }

        static string Short(string s)
        {
            s = s.Replace('\n', ' ');
            // Newlines become spaces. Text longer than 24 characters is cut to 22 plus "...", so a
            // 30-character text shows as 25.
            return s.Length <= 24 ? s : s.Substring(0, 22) + "...";
        }

        /// <summary>
        /// Follows screen height relative to 1080: a setting of 1 on a 1440-high screen gives 1.33.
        /// The result is clamped to 0.5 to 3.
        /// </summary>
        float UiScale => Mathf.Clamp(Plugin.UiScale.Value * Screen.height / 1080f, 0.5f, 3f);

        void OnGUI()
        {
            if (!Open) return;
            Styles.Init();

            var e = Event.current;
            // The place key must not end up in the text field.
            if (e.type == EventType.KeyDown
                && (e.keyCode == Plugin.PlaceKey.Value || Plugin.PlaceKey.Value == KeyCode.Tab && e.character == '\t'))
            {
                // Using the event keeps it from the text area. Tab is also matched by its
                // character, because IMGUI sends the typed character as its own KeyDown without a
                // key code.
                e.Use();
                return;
            }

            float k = UiScale;
            // No window while placing. Crosshair, banner and hint are all hidden while a game menu
            // has focus.
            if (Placing)
            {
                if (!character.CharacterUI.IsMenuFocused)
                {
                    DrawCrosshair();
                    DrawPlacingBanner(k);
                    DrawHint(k);
                }
                return;
            }

            var matrix = GUI.matrix;
            // The window and the world events run under the UI scale, so the window rect and mouse
            // positions are in unscaled units.
            GUI.matrix = Matrix4x4.Scale(new Vector3(k, k, 1f));
            // Keeps the window no taller than the scaled screen less 20 units.
            window.height = Mathf.Min(window.height, Screen.height / k - 20f);
            // GUI.Window returns the rect as moved by any drag this event.
            window = GUI.Window(1381322309, window, DrawWindow, "Runic Inscriptions", Styles.Window);
            // At least 60 units stay on screen sideways, and the top stays within the screen with
            // 30 units to spare, so the window can't be lost off screen.
            window.x = Mathf.Clamp(window.x, -window.width + 60f, Screen.width / k - 60f);
            window.y = Mathf.Clamp(window.y, 0f, Screen.height / k - 30f);
            // Clicks over the window go to its controls; only those outside act on the world.
            overWindow = window.Contains(e.mousePosition);
            if (!overWindow) WorldEvents(e);
            // Restored before DrawHint, which builds its own matrix.
            GUI.matrix = matrix;

            DrawHint(k);
        }

        /// <summary>Clicks and the wheel outside the window act on the world.</summary>
        void WorldEvents(Event e)
        {
            var cam = Cam;
            if (cam == null) return;

            if (e.type == EventType.MouseDown && e.button == 0)
            {
                // A left click outside the window only takes focus off the text field.
                GUIUtility.keyboardControl = 0;
                e.Use();
                return;
            }
            if (e.type == EventType.MouseDown && e.button == 1)
            {
                // This uses the mouse pointer, not the crosshair. A click on empty space
                // deselects. The click that just left placing only comes back to the window.
                if (Time.frameCount == backFrame) { e.Use(); return; }
                var hit = Pick(cam.ScreenPointToRay(Input.mousePosition));
                if (hit != null) Select(hit); else Deselect();
                e.Use();
                return;
            }
            if (e.type == EventType.ScrollWheel)
            {
                // IMGUI's wheel delta is positive when scrolling down, the reverse of
                // Input.mouseScrollDelta, hence the minus.
                Wheel(-Mathf.Sign(e.delta.y), e.shift, e.control);
                e.Use();
            }
        }

        void DrawCrosshair()
        {
            if (dot == null) dot = Texture2D.whiteTexture;

            float cx = Screen.width * AimViewport.x;
            // GUI y runs down from the top while viewport y runs up. On a 1080-high screen with
            // CrosshairHeight 0.55, the centre is at 486.
            float cy = Screen.height * (1f - AimViewport.y);
            // Crosshair sizes grow with screen height and never drop below 1.
            float s = Mathf.Max(1f, Screen.height / 1080f);
            // Tinted from the style colour when the aim is valid, and red when it is not.
            var colour = aimValid ? Color.Lerp(Style.Color, Color.white, 0.4f) : new Color(1f, 0.35f, 0.3f);

            void Bar(float x, float y, float w, float h)
            {
                // Each bar gets a dark outline one unit wider on every side.
                GUI.color = new Color(0f, 0f, 0f, 0.7f);
                GUI.DrawTexture(new Rect(x - s, y - s, w + 2f * s, h + 2f * s), dot);
                GUI.color = colour;
                GUI.DrawTexture(new Rect(x, y, w, h), dot);
            }

            float length = 9f * s;
            float gap = 4f * s;
            float thickness = 2f * s;
            // Four bars, left, right, up and down, leave a gap of 4 units around the centre.
            Bar(cx - gap - length, cy - thickness / 2f, length, thickness);
            Bar(cx + gap, cy - thickness / 2f, length, thickness);
            Bar(cx - thickness / 2f, cy - gap - length, thickness, length);
            Bar(cx - thickness / 2f, cy + gap, thickness, length);
            GUI.color = Color.white;
        }

        void DrawPlacingBanner(float k)
        {
            var matrix = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(k, k, 1f));

            float width = 420f;
            // Centred across the screen in scaled units.
            float x = (Screen.width / k - width) / 2f;
            var title = moving && selected != null ? "Moving: " + Short(selected.Data.Text) : "Carving";
            GUI.Label(new Rect(x, 14f, width, 22f), title, Styles.Hint);
            DrawPreview(new Rect(x, 38f, width, 56f));

            GUI.matrix = matrix;
        }

        void DrawHint(float k)
        {
            var key = Plugin.PlaceKey.Value.ToString();
            string hint;
            if (Placing)
                hint = moving && selected != null
                    ? "Left click: put it there · Wheel: turn · Right click / Esc / " + key + ": cancel"
                    : "Left click: carve · Wheel: turn · Shift+wheel: size · Ctrl+wheel: distance (air) · Middle click: edit that one · Del: erase it · Right click / Esc / " + key + ": back to the window · Ctrl+Z: undo";
            else
                hint = selected != null
                    ? "Editing the selected inscription live · Right click another to select it · " + key + ": carve a new one"
                    : key + ": place it in the world · Right click an inscription: edit it · Wheel: turn · Esc: close";

            // A recent status message goes in front of the key help.
            if (Time.unscaledTime < statusUntil) hint = status + "    " + hint;

            // Measured in unscaled units, then centred, with its bottom edge 40 units above the
            // screen bottom, after scaling by k.
            var size = Styles.Hint.CalcSize(new GUIContent(hint));
            var at = new Rect((Screen.width - size.x * k) / 2f, Screen.height - (size.y + 40f) * k, size.x * k, size.y * k);

            var matrix = GUI.matrix;
            // The translation is in screen pixels and the scale applies to the label, which is
            // drawn at the local origin.
            GUI.matrix = Matrix4x4.TRS(new Vector3(at.x, at.y, 0f), Quaternion.identity, new Vector3(k, k, 1f));
            GUI.Label(new Rect(0f, 0f, size.x, size.y), hint, Styles.Hint);
            GUI.matrix = matrix;
        }

        void DrawWindow(int id)
        {
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            var placeLabel = selected != null
                ? string.Format("Carve a new one ({0})", Plugin.PlaceKey.Value)
                : string.Format("Place in the world ({0})", Plugin.PlaceKey.Value);
            if (GUILayout.Button(placeLabel, Styles.Primary, GUILayout.Height(34f))) StartPlacing();
            // Records where the place button is on screen.
            Mark("button:place", GUILayoutUtility.GetLastRect());
            if (GUILayout.Button(string.Format("Close ({0})", Plugin.ToggleKey.Value), Styles.Button, GUILayout.Width(110f), GUILayout.Height(34f))) Close();
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);

            scroll = GUILayout.BeginScrollView(scroll, false, false);

            GUILayout.Label(selected != null
                ? (moving ? "Moving the selected inscription" : "Selected inscription (live edit)")
                : "Text", Styles.Header);
            GUI.SetNextControlName("runeText");
            // Text is capped at 400 characters.
            RawText = GUILayout.TextArea(RawText ?? "", 400, Styles.Text, GUILayout.MinHeight(48f));
            Mark("textbox", GUILayoutUtility.GetLastRect());
            if (dropped > 0)
                GUILayout.Label(string.Format("{0} character(s) without a rune are left out (the runes write A-Z, 0-9 and ?).", dropped), Styles.Small);
            // Reserves a 430 by 64 area for the rune preview.
            DrawPreview(GUILayoutUtility.GetRect(430f, 64f));
            DrawKeyboard();

            GUILayout.Label("Look", Styles.Header);
            Style.Size = Slider("Rune height", Style.Size, 0.05f, 3f, "0.00 m");
            Style.Spacing = Slider("Spacing", Style.Spacing, -0.2f, 1.5f, "0.00");
            Style.LineSpacing = Slider("Line spacing", Style.LineSpacing, -0.3f, 2f, "0.00");
            Style.Thickness = Slider("Stroke", Style.Thickness, 0f, 1f, "0.00");
            GUILayout.BeginHorizontal();
            GUILayout.Label("Align", Styles.Label, GUILayout.Width(110f));
            Style.Align = (Align)GUILayout.Toolbar((int)Style.Align, AlignNames, Styles.Button);
            GUILayout.EndHorizontal();
            Style.Vertical = GUILayout.Toggle(Style.Vertical, " Vertical (columns, top to bottom)", Styles.Toggle);

            GUILayout.Label("Colour and light", Styles.Header);
            DrawPresets();
            Style.Color.r = Slider("Red", Style.Color.r, 0f, 1f, "0.00");
            Style.Color.g = Slider("Green", Style.Color.g, 0f, 1f, "0.00");
            Style.Color.b = Slider("Blue", Style.Color.b, 0f, 1f, "0.00");
            Style.Brightness = Slider("Glow", Style.Brightness, 0f, 12f, "0.0");
            Style.Paint = Slider("Paint", Style.Paint, 0f, 1f, "0.00");
            GUILayout.BeginHorizontal();
            Style.Pulse = GUILayout.Toggle(Style.Pulse, " Pulse", Styles.Toggle, GUILayout.Width(110f));
            Mark("toggle:pulse", GUILayoutUtility.GetLastRect());
            if (Style.Pulse)
                Style.PulseSpeed = GUILayout.HorizontalSlider(Style.PulseSpeed, 0.1f, 4f, Styles.Slider, Styles.Thumb);
            GUILayout.EndHorizontal();
            Style.Light = GUILayout.Toggle(Style.Light, " Cast light on the surroundings", Styles.Toggle);
            Mark("toggle:light", GUILayoutUtility.GetLastRect());
            if (Style.Light)
            {
                Style.LightRange = Slider("Light range", Style.LightRange, 0.5f, 15f, "0.0 m");
                Style.LightIntensity = Slider("Light strength", Style.LightIntensity, 0f, 4f, "0.00");
            }

            GUILayout.Label("Placement", Styles.Header);
            // Toolbar index 0 means on a surface.
            OnSurface = GUILayout.Toolbar(OnSurface ? 0 : 1, ModeNames, Styles.Button) == 0;
            if (OnSurface)
            {
                Style.Conform = GUILayout.Toggle(Style.Conform, " Follow the relief", Styles.Toggle);
                Style.Offset = Slider("Off the surface", Style.Offset, 0.002f, 0.2f, "0.000 m");
            }
            else
            {
                AirDistance = Slider("Distance", AirDistance, 0.5f, 20f, "0.0 m");
            }
            Style.DoubleSided = GUILayout.Toggle(Style.DoubleSided, " Visible from behind (mirrored)", Styles.Toggle);
            // Roll only takes the slider value when it really moved, by more than 0.01°.
            var roll = Slider("Rotation", Roll, -180f, 180f, "0°");
            if (Mathf.Abs(roll - Roll) > 0.01f) Roll = roll;

            GUILayout.Label("Inscriptions here", Styles.Header);
            if (selected != null)
            {
                GUILayout.BeginHorizontal();
                // moving is set before StartPlacing, which would otherwise deselect. The selected
                // inscription then goes wherever the next left click in CarveAt puts it.
                if (GUILayout.Button("Move", Styles.Button))
                {
                    moving = true;
                    StartPlacing();
                }
                if (GUILayout.Button("Delete", Styles.Button)) Delete(selected);
                if (GUILayout.Button("Done", Styles.Button)) Deselect();
                GUILayout.EndHorizontal();
            }
            DrawList();
            GUILayout.Label(string.Format("{0} inscription(s) by this character in all places.", InscriptionStore.Total), Styles.Small);
            // Mod inscriptions are only counted here. Pick and the list look at
            // InscriptionStore.Views alone.
            int fromMods = Packs.Views.Count(v => v != null);
            if (fromMods > 0)
                GUILayout.Label(string.Format("{0} more here from mods (pre-written, not editable).", fromMods), Styles.Small);
            if (GUILayout.Button("Export all to a file (for a mod)", Styles.Button)) ExportAll();

            GUILayout.EndScrollView();
            Mark("scrollview", GUILayoutUtility.GetLastRect());

            // Outside the scroll view, so it stays in reach.
            if (GUILayout.Button("Undo last (Ctrl+Z)", Styles.Button)) Undo();

            // Only the top 24 units drag the window; the large width covers the whole title bar.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 24f));
        }

        /// <summary>
        /// One labelled slider row. The caller stores the returned value, and the rect is marked as
        /// "slider:" plus the label.
        /// </summary>
        float Slider(string label, float value, float min, float max, string fmt)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, Styles.Label, GUILayout.Width(110f));
            value = GUILayout.HorizontalSlider(value, min, max, Styles.Slider, Styles.Thumb, GUILayout.ExpandWidth(true));
            Mark("slider:" + label, GUILayoutUtility.GetLastRect());
            GUILayout.Label(value.ToString(fmt), Styles.Value, GUILayout.Width(62f));
            GUILayout.EndHorizontal();
            return value;
        }

        /// <summary>The text laid out in runes, fitted into <paramref name="box"/>.</summary>
        void DrawPreview(Rect box)
        {
            GUI.Box(box, GUIContent.none, Styles.Well);

            var text = RuneGlyphs.Normalize(RawText, out _);
            // Nothing is drawn for a blank text, or when the layout yields no quads.
            if (text.Trim().Length == 0) return;
            var quads = InscriptionBuilder.Layout(text, Style, out _);
            if (quads.Count == 0) return;

            var inner = new Rect(box.x + 6f, box.y + 6f, box.width - 12f, box.height - 12f);
            float minX = quads.Min(q => q.Min.x);
            float maxX = quads.Max(q => q.Max.x);
            float minY = quads.Min(q => q.Min.y);
            float maxY = quads.Max(q => q.Max.y);
            // Fits the layout into the inner box while keeping its aspect. A 10 by 2 unit layout
            // in a 400 by 50 box scales by min(40, 25) = 25.
            float scale = Mathf.Min(inner.width / (maxX - minX), inner.height / (maxY - minY));
            float originX = inner.center.x - (minX + maxX) / 2f * scale;
            // Layout y points up while GUI y points down, so the centre is added here and each
            // quad's top (Max.y) is subtracted below.
            float originY = inner.center.y + (minY + maxY) / 2f * scale;

            GUI.color = Color.Lerp(Style.Color, Color.white, 0.35f);
            foreach (var q in quads)
            {
                var r = new Rect(originX + q.Min.x * scale, originY - q.Max.y * scale, (q.Max.x - q.Min.x) * scale, (q.Max.y - q.Min.y) * scale);
                var g = q.Glyph;
                // Each quad draws its own part of the atlas, given by the glyph's UV corners.
                GUI.DrawTextureWithTexCoords(r, RuneGlyphs.Atlas, new Rect(g.UvMin.x, g.UvMin.y, g.UvMax.x - g.UvMin.x, g.UvMax.y - g.UvMin.y));
            }
            GUI.color = Color.white;
        }

        /// <summary>One key per rune, ten to a row, with space, new line and delete at the end.</summary>
        void DrawKeyboard()
        {
            var glyphs = RuneGlyphs.All.ToList();
            var tint = Color.Lerp(Style.Color, Color.white, 0.35f);
            tint.a = 1f;

            // Rows of ten. With 37 runes the rows start at 0, 10, 20 and 30, and the last row
            // holds seven keys plus Space, Line and Del.
            for (int row = 0; row < glyphs.Count; row += 10)
            {
                GUILayout.BeginHorizontal();
                foreach (var glyph in glyphs.Skip(row).Take(10))
                {
                    var key = GUILayoutUtility.GetRect(40f, 58f, Styles.Key, GUILayout.Width(40f), GUILayout.Height(58f));
                    Mark("key:" + glyph.Char, key);
                    if (GUI.Button(key, GUIContent.none, Styles.Key)) Type(glyph.Char.ToString());

                    // The rune gets the key height minus 18 for the letter and 4 of padding, which
                    // is 36 on a 58-high key. Its width follows the glyph's aspect.
                    float h = key.height - 18f - 4f;
                    float w = h * glyph.Width / glyph.Height;
                    // A glyph too wide for the 36 units inside the key is shrunk keeping its
                    // aspect: twice as wide as high gives 72 by 36, reduced to 36 by 18.
                    if (w > key.width - 4f)
                    {
                        h *= (key.width - 4f) / w;
                        w = key.width - 4f;
                    }
                    GUI.color = tint;
                    GUI.DrawTextureWithTexCoords(
                        new Rect(key.center.x - w / 2f, key.y + 3f + (key.height - 18f - 4f - h) / 2f, w, h),
                        RuneGlyphs.Atlas,
                        new Rect(glyph.UvMin.x, glyph.UvMin.y, glyph.UvMax.x - glyph.UvMin.x, glyph.UvMax.y - glyph.UvMin.y));
                    GUI.color = Color.white;
                    GUI.Label(new Rect(key.x, key.yMax - 18f - 1f, key.width, 18f), glyph.Char.ToString(), Styles.KeyLetter);
                }

                // Only the last row gets Space, Line and Del.
                if (row + 10 >= glyphs.Count)
                {
                    if (GUILayout.Button("Space", Styles.Button, GUILayout.Height(58f))) Type(" ");
                    Mark("key: ", GUILayoutUtility.GetLastRect());
                    if (GUILayout.Button("Line", Styles.Button, GUILayout.Width(40f), GUILayout.Height(58f))) Type("\n");
                    // Removes the last character, a newline included, and does nothing on an empty
                    // text.
                    if (GUILayout.Button("Del", Styles.Button, GUILayout.Width(40f), GUILayout.Height(58f)) && RawText.Length > 0)
                    {
                        // As in Type, focus is dropped so the text area does not restore its copy.
                        GUIUtility.keyboardControl = 0;
                        RawText = RawText.Substring(0, RawText.Length - 1);
                    }
                }
                GUILayout.EndHorizontal();
            }
        }

        internal void Type(string s)
        {
            // Focus is taken off the text area first, so it shows the new RawText instead of its
            // own edited copy.
            GUIUtility.keyboardControl = 0;
            RawText += s;
        }

        void DrawPresets()
        {
            GUILayout.BeginHorizontal();
            foreach (var preset in Presets.All)
            {
                var r = GUILayoutUtility.GetRect(48f, 34f, Styles.Key, GUILayout.Width(50f), GUILayout.Height(34f));
                Mark("preset:" + preset.Name, r);
                // A preset sets colour, glow and paint, and leaves every other style field as it
                // is.
                if (GUI.Button(r, GUIContent.none, Styles.Key))
                {
                    Style.Color = preset.Color;
                    Style.Brightness = preset.Brightness;
                    Style.Paint = preset.Paint;
                }
                GUI.color = preset.Color;
                GUI.DrawTexture(new Rect(r.x + 4f, r.y + 4f, r.width - 8f, 12f), Texture2D.whiteTexture);
                GUI.color = Color.white;
                GUI.Label(new Rect(r.x, r.y + 17f, r.width, 14f), preset.Name, Styles.KeyLetter);
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>This character's inscriptions in the level, nearest first.</summary>
        void DrawList()
        {
            // Views whose objects are gone are left out.
            var views = InscriptionStore.Views.Where(v => v != null).ToList();
            if (views.Count == 0)
            {
                GUILayout.Label("None yet here.", Styles.Small);
                return;
            }

            // The list is 26 units per row plus 6, up to 150: three inscriptions give 84.
            listScroll = GUILayout.BeginScrollView(listScroll, GUILayout.Height(Mathf.Min(150, 26 * views.Count + 6)));
            // Without a character, distances are measured from the world origin.
            var pos = character != null ? character.transform.position : Vector3.zero;
            foreach (var v in views.OrderBy(v => (v.transform.position - pos).sqrMagnitude))
            {
                GUILayout.BeginHorizontal();
                bool isSelected = v == selected;
                if (GUILayout.Button((isSelected ? "> " : "") + Short(v.Data.Text), isSelected ? Styles.ListSelected : Styles.ListItem))
                    Select(isSelected ? null : v);
                GUILayout.Label(string.Format("{0:0} m", Vector3.Distance(v.transform.position, pos)), Styles.Value, GUILayout.Width(48f));
                if (GUILayout.Button("X", Styles.Button, GUILayout.Width(26f))) Delete(v);
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
        }

        void OnDestroy()
        {
            // Closing hands input back to the game when the window was open.
            Close();
        }
    }
}
