using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RunicInscriptions
{
	/// <summary>
	/// Inscriptions brought in text form by other mods (*.runes files,
	/// structure in TextFormat.cs): loaded from BepInEx/plugins and with the
	/// API AddPack, they are shown in every save game and are not modifiable.
	/// </summary>
	internal static class Packs
	{
		internal static readonly Dictionary<string, List<Inscription>> Loaded =
			new Dictionary<string, List<Inscription>>();
		/// <summary>
		/// Load order, which Dictionary does not keep. ShowLevel follows it, so the first pack
		/// loaded wins when two packs use the same id.
		/// </summary>
		private static readonly List<string> order = new List<string>();
		private static readonly List<InscriptionView> views = new List<InscriptionView>();
		public static IReadOnlyList<InscriptionView> Views { get { return views; } }
		private static string shownScene; // last shown level (for (re)loading)

		/// <summary>Loads a pack's text. Returns the number of inscriptions
		/// kept. packId: unique (a mod's GUID, or a file path). Idempotent.</summary>
		public static int Add(string packId, string text)
		{
			if (string.IsNullOrEmpty(packId)) throw new ArgumentException("packId");
			// A pack id already loaded is ignored and counts 0, even if its text differs.
			if (Loaded.ContainsKey(packId)) return 0;
			// Null text loads as an empty pack.
			var list = TextFormat.Read(text ?? "");
			foreach (var ins in list)
			{
				if (ins.Style == null) ins.Style = new RuneStyle();
				if (string.IsNullOrEmpty(ins.Id))
					ins.Id = packId + "#" + list.IndexOf(ins);
			}
			// Entries with no scene or no text cannot be shown, so they are dropped before
			// counting.
			list.RemoveAll(i => string.IsNullOrEmpty(i.Scene) || string.IsNullOrEmpty(i.Text));
			Loaded[packId] = list;
			order.Add(packId);
			Plugin.Log.LogMessage(string.Format("pack {0}: {1} inscription(s) in {2} place(s)",
				packId, list.Count, list.Select(i => i.Scene).Distinct().Count()));
			// A pack added while its level is on screen is shown at once instead of on the next
			// level load.
			if (shownScene != null
				&& list.Any(i => i.Scene == shownScene))
				ShowLevel(shownScene); // the level is already up: the pack's appear
			return list.Count;
		}

		/// <summary>Loads every *.runes file found under the plugins folder.</summary>
		public static void ScanPlugins()
		{
			IEnumerable<string> files;
			try
			{
				files = Directory.GetFiles(BepInEx.Paths.PluginPath, "*" + RunicInscriptionsAPI.Extension,
					SearchOption.AllDirectories).OrderBy(f => f, StringComparer.OrdinalIgnoreCase);
			}
			catch (Exception e)
			{
				Plugin.Log.LogWarning("cannot look for packs in " + BepInEx.Paths.PluginPath + ": " + e.Message);
				return;
			}
			foreach (var file in files)
			{
				// A broken file is logged and skipped; the other packs still load.
				try { RunicInscriptionsAPI.AddPackFile(file); }
				catch (Exception e) { Plugin.Log.LogError("pack " + file + ": " + e.Message); }
			}
		}

		/// <summary>Builds and displays the packs of this level (and forgets
		/// those of the previous one).</summary>
		public static void ShowLevel(string scene)
		{
			// Clear resets shownScene, so it must run before the new scene is recorded.
			Clear();
			shownScene = scene;
			if (scene == null || !Plugin.ShowPacks.Value) return;
			// A character's own inscription with the same id hides the pack's one.
			var own = new HashSet<string>(InscriptionStore.AllOwn.Select(i => i.Id));
			var shown = new HashSet<string>(); // two packs may use the same id
			foreach (var packId in order)
				foreach (var ins in Loaded[packId])
				{
					if (ins.Scene != scene || own.Contains(ins.Id) || !shown.Add(ins.Id)) continue;
					try { views.Add(InscriptionBuilder.Create(ins, false)); }
					catch (Exception e) { Plugin.Log.LogError(string.Format(
						"pack {0}, inscription '{1}' ({2}): {3}", packId, ins.Text, ins.Id, e)); }
				}
			if (views.Count > 0)
				Plugin.Log.LogMessage(views.Count + " inscription(s) from mods in " + scene);
		}

		public static void Clear()
		{
			foreach (var view in views)
				if (view != null) UnityEngine.Object.Destroy(view.gameObject);
			views.Clear();
			shownScene = null;
		}

		/// <summary>The options changed: (re)display the current level.</summary>
		public static void Refresh()
		{
			if (Plugin.LocalCharacter() != null && NetworkLevelLoader.Instance != null
				&& NetworkLevelLoader.Instance.IsOverallLoadingDone)
				ShowLevel(SceneManagerHelper.ActiveSceneName);
		}

		/// <summary>Writes the local character's inscriptions into a *.runes
		/// file (Exports folder); returns the path, or null. The result is a
		/// mod: once put in BepInEx/plugins, they appear in everyone's game.</summary>
		public static string Export()
		{
			var character = Plugin.LocalCharacter();
			var own = InscriptionStore.AllOwn.ToList();
			if (character == null) return null;
			Directory.CreateDirectory(ExportFolder);
			string name = new string((character.Name ?? "character").Select(
				ch => Path.GetInvalidFileNameChars().Contains(ch) || ch == ' ' ? '_' : ch).ToArray());
			string path = Path.Combine(ExportFolder,
				name + "_" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + RunicInscriptionsAPI.Extension);
			var sb = new StringBuilder();
			sb.Append("# Exported from the character \"").Append(character.Name)
				.Append("\" (").Append((string)character.UID).Append(") on ")
				.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm")).Append('\n');
			sb.Append("# ").Append(own.Count).Append(" inscription(s):");
			foreach (var g in own.GroupBy(i => i.Scene).OrderBy(g => g.Key))
				sb.Append(' ').Append(g.Key).Append(" (").Append(g.Count()).Append(')');
			sb.Append('\n');
			sb.Append("# Put this file in your mod's folder (BepInEx\\plugins\\<your mod>\\...): " +
				"Runic Inscriptions loads every *" + RunicInscriptionsAPI.Extension + " file.\n");
			sb.Append(TextFormat.Write(own));
			// UTF-8 without a byte order mark; AddPackFile reads it back as UTF-8.
			File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
			Plugin.Log.LogMessage(string.Format("exported {0} inscription(s) to {1}", own.Count, path));
			return path;
		}

		public static string ExportFolder
		{
			get { return Path.Combine(InscriptionStore.Folder, "Exports"); }
		}
	}
}
