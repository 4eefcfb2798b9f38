/*
 * Drives a scripted, frame-captured demonstration of the rune editor. Run picks a wall, places the
 * character and camera, then moves a drawn pointer over the editor window's named rectangles while
 * it sets the window's fields directly. Record runs as a second coroutine and writes one numbered
 * JPEG per frame while the recording flag is set; Run clears that flag and resets the capture rate
 * at the end. The cursor, flash, yaw and pitch fields are shared between the coroutines and OnGUI.
 * Every waiting step calls Keep, so the camera framing is written again each frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace RunicInscriptions
{
    /// <summary>Records the showcase to the test output folder's "video" directory as JPEG frames
    /// at a fixed 30 fps. It finds a wall around the door and places the character before it. A
    /// drawn cursor then drives the editor: it types and erases a word, scrolls the panel, toggles
    /// pulse and light, types the message, sets the rune height with the slider and places the
    /// inscription. The carving is then made and the camera pans slowly.
    /// ffmpeg -framerate 30 -i frame_%04d.jpg gives the clip.</summary>
    class ShowcaseVideo : MonoBehaviour
    {
        /// <summary>
        /// Run sets this before it starts Record and clears it at the end; Record loops while it is
        /// true.
        /// </summary>
        bool recording;
        /// <summary>
        /// Pointer position in GUI screen coordinates, read by OnGUI and moved by MoveTo and the
        /// drag loops.
        /// </summary>
        Vector2 cursor;
        bool cursorShown;
        /// <summary>
        /// Seconds left in the click ring animation; Click sets it to 0.18 and OnGUI counts it
        /// down.
        /// </summary>
        float clickFlash;
        Texture2D arrow;
        Character ch;
        /// <summary>
        /// Keep writes this yaw rotation and the pitch below (in degrees) to the camera every
        /// frame.
        /// </summary>
        Quaternion camYaw;
        /// <summary>
        /// size is the final rune height in metres, which Run chooses from the panel width.
        /// </summary>
        float camPitch = 4f, size = 0.5f;
        /// <summary>
        /// Static, so the ring texture is built once and shared by all instances.
        /// </summary>
        static Texture2D ring;

        static void Log(string s) => Plugin.Log.LogMessage("runes-showcase: " + s);

        /// <summary>
        /// Colliders with this name prefix are skipped by Cast.
        /// </summary>
        static bool Invisible(Collider c) => c.name.StartsWith("CapsuleCollider");

        /// <summary>Raycast against Surface.Mask, with invisible capsule colliders and characters
        /// taken out; the nearest remaining hit counts.</summary>
        static bool Cast(Ray ray, float dist, out RaycastHit best)
        {
            best = default;
            var bestDist = float.MaxValue;
            foreach (var hit in Physics.RaycastAll(ray, dist, Surface.Mask, QueryTriggerInteraction.Ignore))
            {
                // RaycastAll returns hits in no set order, so the loop keeps the smallest distance
                // itself.
                if (hit.distance >= bestDist || Invisible(hit.collider)) continue;
                // Hits on any part of a character, the player included, are skipped, so rays from
                // eye height pass through bodies.
                if (hit.collider.GetComponentInParent<Character>() != null) continue;
                best = hit;
                bestDist = hit.distance;
            }
            // bestDist stays at MaxValue only when no hit qualified.
            return bestDist < float.MaxValue;
        }

        // While the pointer works, the camera holds its framing.
        void Keep()
        {
            // Does nothing until Run assigns the character.
            if (ch == null) return;
            ch.CharacterCamera.transform.rotation = camYaw;
            // Pitch goes on the separate pitch transform and yaw on the camera root, so the two
            // never mix.
            TestHarness.CameraPitch(ch.CharacterCamera).localRotation = Quaternion.Euler(camPitch, 0, 0);
        }

        /// <summary>
        /// With captureFramerate at 30, each frame advances deltaTime by 1/30 s, so Hold(1.5) spans
        /// about 45 recorded frames.
        /// </summary>
        IEnumerator Hold(float s)
        {
            var t = 0f;
            while (t < s) { Keep(); yield return null; t += Time.deltaTime; }
        }

        /// <summary>
        /// Eases the pointer with SmoothStep and snaps it exactly to the target at the end; if s is
        /// 0 or less it jumps at once.
        /// </summary>
        IEnumerator MoveTo(Vector2 to, float s)
        {
            var from = cursor;
            for (var t = 0f; t < s; t += Time.deltaTime)
            { cursor = Vector2.Lerp(from, to, Mathf.SmoothStep(0, 1, t / s)); Keep(); yield return null; }
            cursor = to;
        }

        void Click() => clickFlash = 0.18f;

        void OnGUI()
        {
            GUI.depth = -1000; // in front of the game's slide-up menus
            // Drawing only on Repaint makes the countdown below run once per frame rather than
            // once per GUI event.
            if (!cursorShown || arrow == null || Event.current.type != EventType.Repaint) return;
            if (clickFlash > 0f)
            {
                clickFlash -= Time.deltaTime;
                GUI.color = new Color(1f, 0.85f, 0.5f, Mathf.Clamp01(clickFlash / 0.18f) * 0.8f);
                // At a flash of 0.18 the ring is 15.2 px wide and grows to 26 px as the flash
                // reaches 0, while alpha falls from 0.8 to 0.
                var s = 26f - clickFlash * 60f;
                GUI.DrawTexture(new Rect(cursor.x - s / 2, cursor.y - s / 2, s, s), Ring());
                GUI.color = Color.white;
            }
            // The arrow tip is at texel (1,1) from the top, so a 1 px offset puts the tip on the
            // cursor.
            GUI.DrawTexture(new Rect(cursor.x - 1, cursor.y - 1, arrow.width, arrow.height), arrow);
        }

        static Texture2D Ring()
        {
            if (ring != null) return ring;
            ring = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            for (var y = 0; y < 64; y++) for (var x = 0; x < 64; x++)
            {
                // r is the texel centre's distance normalised by 32. Alpha is 1 at r = 0.8 (25.6
                // px) and reaches 0 at 0.125 either side, which gives a ring about 8 px thick.
                var r = new Vector2(x - 31.5f, y - 31.5f).magnitude / 32f;
                ring.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(1 - Mathf.Abs(r - 0.8f) * 8)));
            }
            ring.Apply();
            return ring;
        }

        static Texture2D Arrow()
        {
            var t = new Texture2D(22, 30, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            // Outline in pixel coordinates with y pointing down and the tip at (1,1).
            var poly = new[] { new Vector2(1, 1), new Vector2(1, 23), new Vector2(6.5f, 18), new Vector2(10, 27),
                new Vector2(13.5f, 25.5f), new Vector2(10, 17), new Vector2(17, 17) };
            for (var y = 0; y < 30; y++) for (var x = 0; x < 22; x++)
            {
                var p = new Vector2(x + 0.5f, y + 0.5f);
                var d = Dist(poly, p);
                var inside = Inside(poly, p);
                // Texels inside and more than 1.3 px from an edge are white fill. Texels inside
                // near an edge, or outside within 1.1 px, form a dark outline. All other texels
                // are transparent.
                Color c = inside && d > 1.3f ? Color.white
                    : inside || d < 1.1f ? new Color(0.05f, 0.04f, 0.04f) : Color.clear;
                t.SetPixel(x, 29 - y, c); // texture rows run bottom-up
            }
            t.Apply();
            return t;
        }

        static bool Inside(Vector2[] poly, Vector2 p)
        {
            var inside = false;
            // Even-odd crossing test: each edge j→i that straddles p.y and crosses to the right of
            // p flips the result. The straddle check also keeps the divisor from being zero.
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                if ((poly[i].y > p.y) != (poly[j].y > p.y)
                    && p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                    inside = !inside;
            return inside;
        }

        static float Dist(Vector2[] poly, Vector2 p)
        {
            var d = float.MaxValue;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                var a = poly[j]; var e = poly[i] - a;
                // Projects p onto each edge, clamped to the segment, and keeps the smallest
                // distance.
                var t = Mathf.Clamp01(Vector2.Dot(p - a, e) / e.sqrMagnitude);
                d = Mathf.Min(d, (a + e * t - p).magnitude);
            }
            return d;
        }

        public IEnumerator Run(Character c, Vector3 door)
        {
            ch = c;
            var win = RuneWindow.Instance;
            // A carving left over from an earlier run must not be found instead.
            var prior = InscriptionStore.CurrentPath;
            if (prior != null && File.Exists(prior)) File.Delete(prior);
            InscriptionStore.ForgetCache();
            InscriptionStore.ShowLevel();
            // Without the argument, a built-in message is typed.
            var msg = TestHarness.Arg("--runes-text") ?? "MERCI 9DOTS";

            // The preferred wall is the one the door faces away from.
            var doorObject = Showcase.Door();
            // The door's forward is flattened to the horizontal; with no door, world forward is
            // used.
            Vector3 forward = doorObject != null ? Vector3.ProjectOnPlane(doorObject.transform.forward, Vector3.up).normalized : Vector3.forward;
            // Unity yaw is 0 along +z. Negating the vector gives the yaw opposite the door:
            // forward +x yields Atan2(-1, -0) = -90°.
            var doorYaw = Mathf.Atan2(-forward.x, -forward.z) * Mathf.Rad2Deg; // -n: the wall behind it
            var yawArg = TestHarness.Arg("--runes-wall-yaw");
            var eye = Showcase.Ground(door) + Vector3.up * 1.6f;
            var walls = new List<(float yaw, RaycastHit hit)>();
            // Sweeps 72 directions at eye height. A hit counts as a wall if it is more than 9 m
            // away, its normal is near horizontal, and it faces back along the ray within about
            // 53°.
            for (var yaw = 0; yaw < 360; yaw += 5)
            {
                var dir = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
                if (Cast(new Ray(eye, dir), 45f, out var h) && h.distance > 9 && Mathf.Abs(h.normal.y) < 0.3f
                    && Vector3.Dot(h.normal, -dir) > 0.6f) walls.Add((yaw, h));
            }
            Log($"door forward yaw {Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg:0}, preferred wall yaw {doorYaw:0}; walls: "
                + string.Join(" ", walls.Select(x => $"{x.yaw}:{x.hit.distance:0}m'{x.hit.collider.name}'")));
            if (walls.Count == 0) { Log("FAILED no wall around the door"); yield break; }
            var want = yawArg != null ? float.Parse(yawArg, CultureInfo.InvariantCulture) : doorYaw;
            // DeltaAngle handles wrap-around, so a wanted yaw of -90 matches 270 exactly.
            var wall = walls.OrderBy(x => Mathf.Abs(Mathf.DeltaAngle(x.yaw, want))).First();
            // The panel is checked for reach in both directions from the aim; the text is centred
            // between its ends and the rune height follows its width.
            var n = Vector3.ProjectOnPlane(wall.hit.normal, Vector3.up).normalized;
            var floor = Showcase.Ground(door).y;
            var target = new Vector3(wall.hit.point.x, floor + 2f, wall.hit.point.z);
            // Casts back from 3 m in front so the target lies on the wall surface 2 m above the
            // floor.
            if (Cast(new Ray(target + n * 3f, -n), 6f, out var imp)) target = imp.point;
            // Horizontal direction along the wall, to the right when facing it: Cross(up, forward)
            // is (1,0,0).
            var right = Vector3.Cross(Vector3.up, -n);
            // Casts from 1.5 m in front of the wall; a miss returns the full 3 m range, so a gap
            // never counts as an end.
            float wallDistance(float along) => Cast(new Ray(target + right * along + n * 1.5f, -n), 3f, out var h) ? h.distance : 3f;
            var atTarget = wallDistance(0);
            // The panel ends where the wall steps forward; 5 m either way is the search range.
            var neg = -5f; for (float d = 0.05f; d <= 5; d += 0.05f) if (wallDistance(-d) < atTarget - 0.08f) { neg = -d; break; }
            var pos = 5f; for (float d = 0.05f; d <= 5; d += 0.05f) if (wallDistance(d) < atTarget - 0.08f) { pos = d; break; }
            var mid = (neg + pos) / 2f;
            var extent = pos - neg;
            if (Cast(new Ray(target + right * mid + n * 1.5f, -n), 3f, out var cast)) target = cast.point;
            // An extent of 5 m gives 0.8 × 5 / 10.98 ≈ 0.36 m. Extents below about 3.43 m clamp to
            // 0.25, and extents above about 6.86 m clamp to 0.5.
            size = Mathf.Clamp(0.8f * extent / 10.98f, 0.25f, 0.5f);
            Log($"panel from {neg:0.00} to {pos:0.00} m around the aim ({extent:0.00} m): text centred {mid:0.00} m aside, rune height {size:0.00} m");
            // The stand point is 5.2 m out from the wall and 6 m to the left of the target,
            // dropped to the ground.
            var stand = Showcase.Ground(new Vector3(target.x, floor, target.z) + n * 5.2f - right * 6f);
            Log($"wall yaw {wall.yaw} at {wall.hit.point}, normal {n}, floor {floor:0.00}, target {target}, stand {stand}");
            c.Teleport(stand + Vector3.up * 0.05f, Quaternion.LookRotation(-n));
            yield return TestHarness.WaitRealtime(2f);

            // Clear the enemies around and hide the notification panels.
            Showcase.ClearEnemies(stand, 45f);
            foreach (var d in new[] { c.CharacterUI.NotificationPanel, c.CharacterUI.SmallNotificationPanel })
                if (d != null) d.transform.localScale = Vector3.zero;

            // The camera faces the wall, turned a little aside and nearly level.
            camYaw = Quaternion.LookRotation(-n) * Quaternion.Euler(0, 22, 0);
            camPitch = 1f;
            Keep();
            // Counted in unscaled time, before the capture rate is fixed.
            for (var t = 0f; t < 14f; t += Time.unscaledDeltaTime) { Keep(); yield return null; }

            win.RawText = "";
            // The editor starts at 65% of the final height, so the slider drag later has a visible
            // distance to cover.
            win.Style = new RuneStyle { Size = size * 0.65f };
            win.OnSurface = true;
            win.Roll = 0f;
            // A fixed window rectangle keeps the named marks at predictable screen places.
            win.window = new Rect(24f, 24f, 470f, 620f);
            win.scroll = Vector2.zero;
            RuneWindow.Secret = true;
            arrow = Arrow();

            var outDir = Path.Combine(TestHarness.OutputDir(), "video");
            // Old frames are removed so the numbering from 0 does not mix with an earlier take.
            if (Directory.Exists(outDir)) Directory.Delete(outDir, true);
            Directory.CreateDirectory(outDir);
            // Fixes deltaTime at 1/30 s regardless of render speed, so each captured frame is one
            // video frame.
            Time.captureFramerate = 30;
            recording = true;
            StartCoroutine(Record(outDir));
            yield return Hold(1.5f);

            win.Show();
            cursor = new Vector2(Screen.width * 0.55f, Screen.height * 0.55f);
            cursorShown = true;
            yield return Hold(0.6f);

            Camera cam = c.CharacterCamera.CameraScript;
            win.AimOverride = new Ray(cam.transform.position, target - cam.transform.position);

            // A word typed and erased again.
            if (win.Marks.TryGetValue("textbox", out var box))
            {
                yield return MoveTo(new Vector2(box.xMin + 40f, box.center.y), 0.5f);
                Click();
                yield return Hold(0.3f);
            }
            foreach (var k in "Test") { win.RawText += k.ToString(); yield return Hold(0.2f); }
            yield return Hold(1.1f);
            while (win.RawText.Length > 0)
            {
                win.RawText = win.RawText.Substring(0, win.RawText.Length - 1);
                yield return Hold(0.13f);
            }
            yield return Hold(0.4f);

            // The panel scrolled down to the options below the keys.
            if (win.Marks.TryGetValue("scrollview", out var view) && win.Marks.TryGetValue("key:?", out var key))
            {
                // Scroll depth is the key's bottom edge measured from the view top, plus an 8 px
                // margin.
                var depth = key.yMax - view.yMin + 8f;
                var grip = new Vector2(view.xMax - 5f, view.yMin + 30f);
                yield return MoveTo(grip, 0.6f);
                Click();
                for (var t = 0f; t < 1.1f; t += Time.deltaTime)
                {
                    win.scroll.y = Mathf.SmoothStep(0f, depth, t / 1.1f);
                    // The pointer moves view.height/1000 px per unit of scroll; scroll 500 in a
                    // 400 px view puts it 200 px below the grip.
                    cursor = grip + Vector2.up * (win.scroll.y * view.height / 1000f);
                    Keep();
                    yield return null;
                }
                win.scroll.y = depth;
                yield return Hold(0.4f);
            }
            yield return null;

            if (win.Marks.TryGetValue("toggle:pulse", out var pulse))
            {
                yield return MoveTo(new Vector2(pulse.xMin + 8f, pulse.center.y), 0.5f);
                Click();
                // The style is changed directly; the click only shows the ring.
                win.Style.Pulse = true;
                win.Style.PulseSpeed = 0.6f;
                yield return Hold(0.5f);
            }
            yield return null;

            if (win.Marks.TryGetValue("toggle:light", out var light))
            {
                yield return MoveTo(new Vector2(light.xMin + 8f, light.center.y), 0.45f);
                Click();
                win.Style.Light = true;
                win.Style.LightRange = 5f;
                yield return Hold(0.5f);
            }
            yield return MoveTo(cursor + new Vector2(60f, 40f), 0.4f);

            // Spaces pause longer than letters.
            foreach (var k in msg) { win.RawText += k.ToString(); yield return Hold(k == ' ' ? 0.25f : 0.17f); }
            yield return Hold(0.7f);
            yield return null;

            // The rune height dragged on its slider, when the slider is in view.
            Rect sr;
            // Maps a size in 0.05..3 onto the track inset by 5 px. Size 0.5 on a slider spanning x
            // 100–300 gives 105 + 190 × 0.1525 ≈ 134.
            float handle(float v) => Mathf.Lerp(sr.xMin + 5f, sr.xMax - 5f, Mathf.InverseLerp(0.05f, 3f, v));
            // Dragged only when the slider's top is below the view's top.
            if (win.Marks.TryGetValue("slider:Rune height", out sr) && win.Marks.TryGetValue("scrollview", out var shown) && sr.yMin > shown.yMin)
            {
                yield return MoveTo(new Vector2(handle(win.Style.Size), sr.center.y), 0.5f);
                Click();
                var from = win.Style.Size;
                var to = size;
                for (var t = 0f; t < 0.8f; t += Time.deltaTime)
                {
                    win.Style.Size = Mathf.Lerp(from, to, Mathf.SmoothStep(0f, 1f, t / 0.8f));
                    cursor = new Vector2(handle(win.Style.Size), sr.center.y);
                    Keep();
                    yield return null;
                }
                yield return Hold(0.4f);
            }
            // Set again regardless, so the carving uses the final height even if the slider was
            // skipped.
            win.Style.Size = size;

            if (win.Marks.TryGetValue("button:place", out var place))
            {
                yield return MoveTo(place.center, 0.6f);
                yield return Hold(0.15f);
                Click();
                yield return Hold(0.15f);
            }
            cursorShown = false;
            win.AimOverride = null;
            // The aim override is cleared before placing starts, so placing follows the camera
            // that aim() steers.
            win.StartPlacing();

            // The camera is turned until the target sits at the window's aim point.
            void aim(float gain)
            {
                var v = cam.WorldToViewportPoint(target);
                var vfov = cam.fieldOfView;
                var hfov = Camera.VerticalToHorizontalFieldOfView(vfov, cam.aspect);
                // Turns the viewport offset into degrees. An offset of 0.1 with a 90° horizontal
                // view and gain 0.5 turns 4.5°; a target to the right of the aim point turns the
                // camera right.
                camYaw = camYaw * Quaternion.Euler(0, (v.x - RuneWindow.AimViewport.x) * hfov * gain, 0);
                camPitch = camPitch - (v.y - RuneWindow.AimViewport.y) * vfov * gain;
            }
            // The gain ramps from 0.06 to 0.2 for a visible ease, then 20 frames at 0.5 roughly
            // halve the remaining error each frame.
            for (var t = 0f; t < 1.4f; t += Time.deltaTime) { aim(0.06f + 0.1f * t); Keep(); yield return null; }
            for (var i = 0; i < 20; i++) { aim(0.5f); Keep(); yield return null; }
            yield return Hold(0.8f);

            var carved = win.CarveAtAim();
            // A null carving is only logged; the run goes on to the end.
            Log(carved != null
                ? $"carved '{carved.Data.Text}' {carved.Size.x:0.00} x {carved.Size.y:0.00} m at {carved.transform.position} ({Vector3.Distance(carved.transform.position, target):0.00} m from the target)"
                : "FAILED nothing carved");
            yield return Hold(1.6f);
            win.Close();
            yield return Hold(1.5f);

            // A slow pan to close.
            var yaw0 = camYaw;
            var pitch0 = camPitch;
            for (var t = 0f; t < 4f; t += Time.deltaTime)
            {
                var k = Mathf.SmoothStep(0f, 1f, t / 4f);
                // Over 4 s the camera pans 3° up and 6° left.
                camPitch = Mathf.Lerp(pitch0, pitch0 - 3f, k);
                camYaw = yaw0 * Quaternion.Euler(0, Mathf.Lerp(0f, -6f, k), 0);
                Keep();
                yield return null;
            }
            yield return Hold(1.5f);

            recording = false;
            // Record checks the flag only after a frame yield, so these frames let it exit
            // (possibly after one last capture) before the capture rate is reset.
            yield return null;
            yield return null;
            // Zero returns deltaTime to real time.
            Time.captureFramerate = 0;
            Log("video recorded in " + outDir);
        }

        IEnumerator Record(string dir)
        {
            var frame = 0;
            var end = new WaitForEndOfFrame();
            while (recording)
            {
                // Capturing after the frame ends includes the rendered scene and the OnGUI
                // pointer.
                yield return end;
                var tex = ScreenCapture.CaptureScreenshotAsTexture();
                // Four-digit numbering holds 10,000 frames, about 5.5 minutes at 30 fps.
                File.WriteAllBytes(Path.Combine(dir, $"frame_{frame++:D4}.jpg"), tex.EncodeToJPG(93));
                // Each captured texture is destroyed right after encoding so textures do not pile
                // up frame by frame.
                Destroy(tex);
            }
            Log($"{frame} frames");
        }
    }
}
