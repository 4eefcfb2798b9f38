/*
 * Plugin entry point. Awake binds the settings into static fields that the rest of the mod reads,
 * and reloads the pack display whenever ShowPacks changes. It then patches input with Harmony and
 * creates a persistent host object for the window before loading the *.runes packs.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;

namespace RunicInscriptions
{
	[BepInPlugin(GUID, NAME, VERSION)]
	public class Plugin : BaseUnityPlugin
	{
		public const string GUID = "altalix.runicinscriptions";
		public const string NAME = "Runic Inscriptions";
		public const string VERSION = "1.0.0";

		internal static BepInEx.Logging.ManualLogSource Log;
		internal static Plugin Instance;

		internal static ConfigEntry<KeyCode> ToggleKey;
		internal static ConfigEntry<float> UiScale, MaxDistance;
		internal static ConfigEntry<bool> Gesture, ShowPacks;
		internal static ConfigEntry<KeyCode> PlaceKey;
		internal static ConfigEntry<bool> EditAfterCarving;
		internal static ConfigEntry<float> CrosshairHeight;

		/// <summary>
		/// Returns null rather than throwing when the manager is missing or the lookup fails with a
		/// null reference.
		/// </summary>
		internal static Character LocalCharacter()
		{
			try { return CharacterManager.Instance?.GetFirstLocalCharacter(); }
			catch (NullReferenceException) { return null; } // no local character
		}

		void Awake()
		{
			// Log must be set first, because Packs.Add, reached through ScanPlugins below, writes
			// to it.
			Log = Logger;
			Instance = this;
			ToggleKey = Config.Bind("General", "Window Key", KeyCode.F6,
				"Opens and closes the carving window.");
			PlaceKey = Config.Bind("General", "Place Key", KeyCode.Tab,
				"Switches between the window (editing the text and its look, free cursor) " +
				"and placing it in the world (crosshair, the character moves).");
			EditAfterCarving = Config.Bind("General", "Back To The Window After Carving", false,
				"After carving, go back to the window instead of staying in placing mode " +
				"(to carve several in a row).");
			// AcceptableValueRange makes BepInEx keep the value within its bounds, here 0.5 to
			// 0.85 of the screen height.
			CrosshairHeight = Config.Bind("General", "Crosshair Height", 0.66f,
				new ConfigDescription("Height of the aim point on the screen while placing " +
				"(0.5 = centre, 1 = top): above the character, so it does not hide what it aims at.",
				new AcceptableValueRange<float>(0.5f, 0.85f)));
			UiScale = Config.Bind("General", "Window Scale", 1f,
				new ConfigDescription("Size of the window (1 = sized for 1080p, follows the screen height).",
				new AcceptableValueRange<float>(0.5f, 2.5f)));
			MaxDistance = Config.Bind("General", "Reach", 30f,
				new ConfigDescription("How far (m) from the camera runes can be carved.",
				new AcceptableValueRange<float>(2f, 200f)));
			Gesture = Config.Bind("General", "Gesture", true,
				"The character turns to the runes and makes a short casting gesture when carving them (out of combat).");
			ShowPacks = Config.Bind("Mods", "Show Inscriptions From Mods", true,
				"Shows the inscriptions other mods bring (*.runes files): pre-written runes, the same for every character, not editable.");
			// The handler ignores its arguments; Packs.Refresh only redraws when a character
			// exists and the level has finished loading.
			ShowPacks.SettingChanged += (_, __) => Packs.Refresh();

			GameInput.Patch(new HarmonyLib.Harmony(GUID));

			var host = new GameObject("RunicInscriptions");
			// The host survives scene loads and is hidden and not saved, so the window lives for
			// the whole session.
			DontDestroyOnLoad(host);
			host.hideFlags = HideFlags.HideAndDontSave;
			host.AddComponent<RuneWindow>();
			// Packs found now stay in Packs.Loaded and are built only when a level is shown.
			Packs.ScanPlugins();
			TestHarness.StartIfRequested(host);
			Log.LogMessage(NAME + " " + VERSION + " ready (" + ToggleKey.Value + " opens the window)");
		}
	}
}
