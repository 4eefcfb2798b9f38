using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace RunicInscriptions
{
	/// <summary>
	/// API for distributing inscriptions as a mod: a mod does not have to save
	/// anything per character: the text format says scene, position and style
	/// for each inscription.
	///
	/// Example, from another plugin:
	///   RunicInscriptions.RunicInscriptionsAPI.AddPack("author.myruins", File.ReadAllText(path));
	///
	/// The *.runes files found in the plugins folder (BepInEx/plugins) are loaded
	/// automatically, without writing any code: a mod is a file.
	///
	/// Packs are shown in every save game, on their level; they are not
	/// modifiable (carve your own notes for what you can edit).
	/// </summary>
	public static class RunicInscriptionsAPI
	{
		public const string Extension = ".runes";

		/// <summary>
		/// Loads a pack from its text. Returns the number of inscriptions
		/// added. packId must be unique (the mod's GUID): it is what names the
		/// inscriptions when they have no id. Idempotent for a same packId.
		/// </summary>
		public static int AddPack(string packId, string text)
		{
			// Loading the same packId again does nothing and returns 0.
			return Packs.Add(packId, text);
		}

		/// <summary>Loads a *.runes file; the file path becomes the pack id.</summary>
		public static int AddPackFile(string path)
		{
			// The full path is the id, so the same file reached by a relative and an absolute path
			// loads once.
			return Packs.Add(Path.GetFullPath(path), File.ReadAllText(path, Encoding.UTF8));
		}

		/// <summary>Loads a *.runes file embedded in the mod's assembly under
		/// the manifest resource name resourceName.</summary>
		public static int AddPackResource(Assembly assembly, string resourceName)
		{
			using (var stream = assembly.GetManifestResourceStream(resourceName))
			{
				// A wrong resource name throws instead of loading an empty pack.
				if (stream == null) throw new FileNotFoundException(
					"no resource '" + resourceName + "' in " + assembly.GetName().Name);
				using (var reader = new StreamReader(stream, Encoding.UTF8))
					return Packs.Add(assembly.GetName().Name + "/" + resourceName,
						reader.ReadToEnd());
			}
		}

		/// <summary>Packs loaded (id, number of inscriptions).</summary>
		public static IDictionary<string, int> LoadedPacks
		{
			// This is a snapshot. Counts are taken after entries without scene or text were
			// dropped, and changing the result does not touch the loaded packs.
			get { return Packs.Loaded.ToDictionary(
				p => p.Key, p => p.Value.Count); }
		}

		/// <summary>Exports the local character's inscriptions into a *.runes
		/// file in the Exports folder; the path of the file, or null if
		/// there is no local character. This is how a person shares their
		/// carvings as a mod.</summary>
		public static string ExportCharacter()
		{
			return Packs.Export();
		}
	}
}
