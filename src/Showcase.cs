using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RunicInscriptions
{
    /// Two ways to frame the shrine, enabled with a command-line argument:
    ///
    ///   --runes-showcase scout
    ///     places the player at several ground points around the shrine and takes
    ///     a full turn of the camera from each, so the right spot can be chosen
    ///     from the photographs. Writes scout_*.png and logs the surfaces it
    ///     found around every point.
    ///
    ///   --runes-showcase <anything else>
    ///     hands over to ShowcaseVideo, starting from the door.
    ///
    /// Both first remove every character near the door that is neither the
    /// local player nor owned by a player.
    internal class Showcase : MonoBehaviour
    {
        internal const string Scene = "Emercar";
        internal const string DoorName = "9_AreaSwitchDungeon3";

        /// Where the door is, from earlier exploration. Used only until the door
        /// object has been found; after that its real position replaces it.
        internal static readonly Vector3 DoorGuess = new Vector3(569f, 50f, 694f);

        private static void Log(string s)
        {
            Plugin.Log.LogMessage("runes-showcase: " + s);
        }

        private static string Arg(string name)
        {
            var args = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(args, name);
            // Null both when the flag is absent and when it is the last argument with no value
            // after it.
            if (i < 0 || i + 1 >= args.Length)
                return null;
            return args[i + 1];
        }

        internal static Vector3? ArgVector(string name)
        {
            var v = Arg(name);
            if (v == null)
                return null;
            // Expects "x,y,z" parsed with the invariant culture, e.g. "569,50,694"; parts beyond
            // three are ignored and fewer than three throw.
            float[] p = v.Split(',')
                         .Select(x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture))
                         .ToArray();
            return new Vector3(p[0], p[1], p[2]);
        }

        private IEnumerator Start()
        {
            Character player = null;
            yield return TestHarness.WaitForPlayer(c => player = c);
            // A missing player and a wrong scene both end here with the same message.
            if (player == null || SceneManagerHelper.ActiveSceneName != Scene)
            {
                Log("FAILED not in Emercar (" + SceneManagerHelper.ActiveSceneName + ")");
                yield break;
            }
            yield return TestHarness.WaitRealtime(3f);

            // The door is found first, and every later step measures against it.
            var door = Door();
            Log(door != null
                ? $"door {door.name} at {door.transform.position}, forward {door.transform.forward}"
                : "door not found, using the recorded spot");

            Vector3 around = door != null ? door.transform.position : DoorGuess;
            ClearEnemies(around, 45f);
            player.Stats.RestoreAllVitals();

            string arg = Arg("--runes-showcase") ?? "scout";
            if (arg == "scout")
            {
                yield return Scout(player, around);
            }
            else
            {
                // If a ShowcaseVideo is already attached, nothing new is started and this yields
                // null for a single frame.
                yield return GetComponent<ShowcaseVideo>() == null
                    ? gameObject.AddComponent<ShowcaseVideo>().Run(player, around)
                    : null;
            }
            Log("done");
        }

        /// The door in the scene the mod is meant for: an area switch named after
        /// the door (or under a parent of that name) is preferred, then the one
        /// nearest the recorded spot. Falls back to a lookup by name.
        internal static GameObject Door()
        {
            var door = Resources.FindObjectsOfTypeAll<InteractionSwitchArea>()
                .Where(d => d != null && d.gameObject.scene.name == Scene)
                .OrderBy(d => d.name.Contains(DoorName)
                              || (d.transform.parent != null && d.transform.parent.name.Contains(DoorName)) ? 0 : 1)
                .ThenBy(d => (d.transform.position - DoorGuess).sqrMagnitude)
                .FirstOrDefault();
            // A name-matching switch sorts first even when far away, so it can fail this 40 m test
            // and fall through to the lookup by name, which may return null.
            if (door != null && (door.transform.position - DoorGuess).magnitude < 40f)
                return door.gameObject;
            return GameObject.Find(DoorName);
        }

        /// Removes every character within the radius that is neither the local
        /// player nor owned by a player.
        ///
        /// Deactivated rather than destroyed.
        internal static void ClearEnemies(Vector3 around, float radius)
        {
            int removed = 0;
            foreach (var c in Resources.FindObjectsOfTypeAll<Character>())
            {
                if (c == null)
                    continue;
                // FindObjectsOfTypeAll also returns prefabs and inactive objects; those without a
                // valid scene are assets and are skipped.
                if (!c.gameObject.scene.IsValid() || c.IsLocalPlayer || c.OwnerPlayerSys != null)
                    continue;
                // The test is strictly greater, so a character exactly at the radius is still
                // removed.
                if ((c.transform.position - around).magnitude > radius)
                    continue;
                Log($"removed {c.Name} ({c.gameObject.name}) at {(c.transform.position - around).magnitude:0} m");
                c.gameObject.SetActive(false);
                removed++;
            }
            Log($"{removed} character(s) removed within {radius} m");
        }

        /// Logs what surrounds each candidate spot, then photographs a full turn
        /// of the camera from each.
        private IEnumerator Scout(Character player, Vector3 door)
        {
            // The door itself, then four points six metres around it.
            var spots = new List<Vector3> { door };
            // Yaws 0, 90, 180 and 270 give four points; with the door at (569,50,694), yaw 90
            // gives (575,50,694).
            for (int a = 0; a < 360; a += 90)
                spots.Add(door + Quaternion.Euler(0f, a, 0f) * Vector3.forward * 6f);

            foreach (var guess in spots)
            {
                var spot = Ground(guess) + Vector3.up * 1.5f;

                // What is around: nearest surface in a full turn, at eye height.
                var hits = new List<string>();
                // 24 rays, one every 15 degrees, each reaching 15 m; directions with no hit are
                // left out of the log.
                for (int yaw = 0; yaw < 360; yaw += 15)
                {
                    var dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                    if (Surface.Cast(new Ray(spot, dir), 15f, out var h))
                        hits.Add($"{yaw}:{h.distance:0.0}m n=({h.normal.x:0.0},{h.normal.y:0.0},{h.normal.z:0.0})" +
                                 $" '{h.collider.name}'");
                }
                Log($"from {spot}: " + string.Join(" | ", hits));
            }

            // The renderers nearest the door, with their sizes.
            foreach (var r in FindObjectsOfType<MeshRenderer>()
                             .Where(r => (r.bounds.center - door).magnitude < 20f)
                             .OrderBy(r => (r.bounds.center - door).magnitude)
                             .Take(40))
            {
                Log($"renderer '{r.name}' centre {r.bounds.center} size {r.bounds.size}");
            }

            Ground(door + Vector3.forward * 0.01f);

            int n = 0;
            foreach (var guess in spots)
            {
                var ground = Ground(guess);
                // Placed 0.1 m above the surface found rather than exactly on it.
                player.Teleport(ground + Vector3.up * 0.1f, Quaternion.identity);
                yield return TestHarness.WaitRealtime(2f);

                // Eight headings per spot over five spots gives 40 files, scout_0_000.png through
                // scout_4_315.png.
                for (int a = 0; a < 360; a += 45)
                {
                    TestHarness.Face(player, Quaternion.Euler(0f, a, 0f) * Vector3.forward, 5f);
                    yield return TestHarness.WaitRealtime(0.6f);
                    yield return TestHarness.Capture($"scout_{n}_{a:000}.png");
                }
                n++;
            }
        }

        /// Snap a point onto the ground beneath it.
        internal static Vector3 Ground(Vector3 p)
        {
            // The ray starts 5 m above the point and runs 30 m, so it finds ground up to 25 m
            // below; with no hit the point is returned unchanged.
            if (Physics.Raycast(p + Vector3.up * 5f, Vector3.down, out var hit, 30f,
                                Global.GeneralEnvironmentMask))
                return hit.point;
            return p;
        }
    }
}
