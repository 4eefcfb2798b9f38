using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace RunicInscriptions
{
    /// The showcase's start and the helpers its steps share: command-line arguments,
    /// the output folder, waiting, turning the camera and screenshots.
    internal static class TestHarness
    {
        /// A player that has not come within this many real seconds is not coming.
        const float PlayerTimeout = 120f;

        /// Adds the showcase to the host when the command line asks for it; it reads its mode itself.
        internal static void StartIfRequested(GameObject host)
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--runes-showcase") >= 0)
                host.AddComponent<Showcase>();
        }

        /// The value after name on the command line, or null.
        internal static string Arg(string name)
        {
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, name);
            if (i < 0 || i + 1 >= args.Length)
                return null;
            return args[i + 1];
        }

        /// --runes-output, else RunicInscriptions_Showcase under the game folder; created.
        internal static string OutputDir()
        {
            var dir = Arg("--runes-output") ?? Path.Combine(BepInEx.Paths.GameRootPath, "RunicInscriptions_Showcase");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// Waits for a local character in a loaded level and hands it over; null past the timeout.
        internal static IEnumerator WaitForPlayer(Action<Character> found)
        {
            float until = Time.realtimeSinceStartup + PlayerTimeout;
            Character c;
            while ((c = Plugin.LocalCharacter()) == null || NetworkLevelLoader.Instance == null
                   || !NetworkLevelLoader.Instance.IsOverallLoadingDone)
            {
                if (Time.realtimeSinceStartup > until)
                {
                    found(null);
                    yield break;
                }
                yield return null;
            }
            found(c);
        }

        internal static IEnumerator WaitRealtime(float seconds)
        {
            float until = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < until)
                yield return null;
        }

        /// Turns the character and its camera rig to the direction's flat heading, the camera pitched by pitch degrees.
        internal static void Face(Character c, Vector3 direction, float pitch)
        {
            var flat = Vector3.ProjectOnPlane(direction, Vector3.up);
            if (flat.sqrMagnitude < 0.0001f)
                return;
            var heading = Quaternion.LookRotation(flat.normalized, Vector3.up);
            c.transform.rotation = heading;
            c.CharacterCamera.transform.rotation = heading;
            CameraPitch(c.CharacterCamera).localRotation = Quaternion.Euler(pitch, 0f, 0f);
        }

        /// The transform whose local rotation pitches the camera.
        internal static Transform CameraPitch(CharacterCamera rig)
        {
            return rig.CameraScript.transform;
        }

        /// Waits for the end of the frame, then writes a screenshot PNG named file into OutputDir().
        internal static IEnumerator Capture(string file)
        {
            yield return new WaitForEndOfFrame();
            var tex = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(OutputDir(), file), tex.EncodeToPNG());
            UnityEngine.Object.Destroy(tex);
        }
    }
}
