using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RunicInscriptions;

/// <summary>
/// While inscribing the game must not react to what the player does.
/// The game's ControlsInput queries are answered false while the mod is in use, and a panel is
/// registered as an open screen while the editor is shown.
/// </summary>
internal static class GameInput
{
    /// <summary>
    /// Free lets every query through, Editing blocks all of them, and Placing lets the
    /// PlacingAllowed controls through.
    /// </summary>
    public enum Mode { Free, Editing, Placing }

    public static Mode Current { get; private set; } = Mode.Free;
    public static bool Blocked => Current != Mode.Free;

    private static Panel panel;
    private static Panel previous;
    private static Character owner;

    public static void Set(Mode mode, Character c)
    {
        // Setting the same mode again does nothing, so the panel is not shown a second time.
        // Switching from Editing to Placing hides it.
        if (mode == Current) return;
        Current = mode;
        if (mode == Mode.Editing) ShowPanel(c);
        else HidePanel();
    }

    // Pointing CharacterUI at the panel for the time the editor is open makes the game treat a
    // menu as open, and the previous screen is handed back when it closes.
    private static void ShowPanel(Character c)
    {
        // Only one owner at a time, so `previous` always holds the game's own screen and never the
        // panel. With no character, input is still blocked but no panel is shown.
        if (c == null || c.CharacterUI == null || owner != null) return;
        owner = c;
        if (panel == null)
        {
            var go = new GameObject("RunicInscriptions_MenuLock");
            // Created once and kept across level loads, then reused for every later edit.
            UnityEngine.Object.DontDestroyOnLoad(go);
            panel = go.AddComponent<Panel>();
        }
        previous = c.CharacterUI.PendingDemoCharSelectionScreen;
        c.CharacterUI.PendingDemoCharSelectionScreen = panel;
        panel.Show();
    }

    private static void HidePanel()
    {
        if (panel != null) panel.Hide();
        // The previous screen is handed back only if the panel is still the one set. If the game
        // has put another screen there in the meantime, that screen stays.
        if (owner != null && owner.CharacterUI != null
            && owner.CharacterUI.PendingDemoCharSelectionScreen == panel)
            owner.CharacterUI.PendingDemoCharSelectionScreen = previous;
        owner = null;
        previous = null;
    }

    // State queries that are watched all the same, so the game does not switch to gamepad
    // navigation while the mouse is in use.
    static readonly HashSet<string> MouseNavigation = new HashSet<string>
    {
        "IsKeyboardOrGamepadNavigation", "IsLastActionGamepad",
    };

    // While placing, these controls still reach the game.
    static readonly HashSet<string> PlacingAllowed = new HashSet<string>
    {
        "Sprint", "DodgeButtonDown", "DodgeButton", "StealthButton", "AutoRun",
    };

    public static void Patch(Harmony h)
    {
        var query = new HarmonyMethod(typeof(GameInput), nameof(Query));
        int n = 0;
        // Every bool query taking a player id, and MenuCancelSystem.
        foreach (var m in typeof(ControlsInput).GetMethods(BindingFlags.Public | BindingFlags.Static))
        {
            if (m.ReturnType != typeof(bool) || m.IsGenericMethod) continue;
            var p = m.GetParameters();
            // Only bool queries taking a single int are patched, plus the parameterless
            // MenuCancelSystem.
            if (!(p.Length == 1 && p[0].ParameterType == typeof(int))
                && !(p.Length == 0 && m.Name == "MenuCancelSystem")) continue;
            // State queries are left alone, except the navigation ones.
            if ((m.Name.StartsWith("Does") || m.Name.StartsWith("Is")
                || m.Name == "CheckEnoughControllers") && !MouseNavigation.Contains(m.Name)) continue;
            h.Patch(m, prefix: query);
            n++;
        }
        Plugin.Log.LogDebug(n + " ControlsInput queries watched while the mod is in use");
    }

    /// <summary>
    /// Harmony prefix. Returning true runs the game's method. Returning false skips it, and the
    /// game then sees __result.
    /// </summary>
    static bool Query(MethodBase __originalMethod, ref bool __result)
    {
        if (Current == Mode.Free) return true;
        // Placing lets a few of the game's own controls through.
        if (Current == Mode.Placing && PlacingAllowed.Contains(__originalMethod.Name)) return true;
        __result = false;
        return false;
    }
}
