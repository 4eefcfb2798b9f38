/*
 * Holds the glyph table of the rune atlas and the lookups built on it. Table lists each drawable
 * character with its atlas rectangle and em metrics, and TryGet indexes it by character on first
 * use. Normalize maps any text onto the characters the table holds. Atlas loads the texture those
 * rectangles point into from an embedded resource on first access.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace RunicInscriptions
{
	/// <summary>
	/// A glyph of the atlas: position and size, in UV coordinates and in "em"
	/// units (the height of an uppercase letter = 1, ink from the baseline
	/// moved up by Top).
	/// </summary>
	internal readonly struct Glyph
	{
		public readonly char Char;
		public readonly Vector2 UvMin, UvMax;
		public readonly float Width, Height, Top, Ink;

		/// <summary>
		/// Arguments come in the order of the Table rows: the UV corners first, packed into UvMin
		/// and UvMax, then the four em metrics.
		/// </summary>
		public Glyph(char c, float u0, float v0, float u1, float v1,
			float w, float h, float top, float ink)
		{
			Char = c;
			UvMin = new Vector2(u0, v0);
			UvMax = new Vector2(u1, v1);
			Width = w;
			Height = h;
			Top = top;
			Ink = ink;
		}
	}

	/// <summary>Glyph table of the atlas (runes_atlas.png).</summary>
	internal static class RuneGlyphs
	{
		/// <summary>Advance of a space, in em.</summary>
		public const float SpaceAdvance = 0.6f;

		/// <summary>
		/// Enumerates the raw Table in its written order: letters A to Z, digits 1 to 9 and 0, then
		/// '?'.
		/// </summary>
		public static IEnumerable<Glyph> All { get { return Table; } }

		private static Dictionary<char, Glyph> byChar;

		public static bool TryGet(char c, out Glyph g)
		{
			// The map is built from Table on the first lookup and reused after that; a character
			// listed twice would keep its last entry.
			if (byChar == null)
			{
				byChar = new Dictionary<char, Glyph>();
				foreach (var gl in Table) byChar[gl.Char] = gl;
			}
			return byChar.TryGetValue(c, out g);
		}

		/// <summary>Text the atlas can draw, uppercased and stripped of its
		/// accents: é → E, œ → OE, ñ → N. Unknown characters drop out (they
		/// are counted) — except line breaks, and tabs which become spaces.</summary>
		public static string Normalize(string text, out int dropped)
		{
			dropped = 0;
			if (string.IsNullOrEmpty(text)) return "";
			var sb = new StringBuilder(text.Length);
			// FormD splits an accented letter into its base letter and combining marks, which the
			// loop below skips as non-spacing marks.
			string decomposed = text.Normalize(NormalizationForm.FormD);
			for (int i = 0; i < decomposed.Length; i++)
			{
				char c = decomposed[i];
				if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
					continue;
				// Invariant uppercasing gives the same result under any culture, such as a Turkish
				// one where i would not map to I.
				char up = char.ToUpperInvariant(c);
				// single characters with no decomposition
				if (up == '\u0152') { sb.Append("OE"); continue; }
				if (up == '\u00c6') { sb.Append("AE"); continue; }
				if (up == '\u00df') { sb.Append("SS"); continue; }
				// Spaces and line breaks are kept before the table lookup, since neither has a
				// glyph; the tab test below uses the original character.
				if (up == '\n' || up == ' ' || RuneGlyphs.TryGet(up, out _))
					sb.Append(up);
				else if (c == '\t')
					sb.Append(' ');
				else if (c != '\r')
					dropped++;
			}
			return sb.ToString();
		}

		public static Texture2D Atlas
		{
			get
			{
				// Loaded once and cached in atlas; later calls return the same texture.
				if (atlas != null) return atlas;
				using (var s = typeof(RuneGlyphs).Assembly.GetManifestResourceStream(
					"RunicInscriptions.runes_atlas.png"))
				using (var ms = new MemoryStream())
				{
					s.CopyTo(ms);
					// The 2 by 2 size is a placeholder that LoadImage replaces with the PNG's
					// size; mipmaps are on and the texture is sampled as sRGB, not linear.
					atlas = new Texture2D(2, 2, TextureFormat.RGBA32, true, false);
					atlas.name = "tex_runicInscriptions_atlas";
					// Clamp keeps samples of a glyph near the atlas edge from wrapping to the
					// opposite side.
					atlas.wrapMode = TextureWrapMode.Clamp;
					atlas.anisoLevel = 4;
					// Passing false leaves the texture readable on the CPU after upload.
					ImageConversion.LoadImage(atlas, ms.ToArray(), false);
					atlas.filterMode = FilterMode.Trilinear;
				}
				return atlas;
			}
		}
		private static Texture2D atlas;

		// Glyphs: (codepoint, u0, v0, u1, v1, width, height, top, ink), in em.
		private static readonly Glyph[] Table = {
			new Glyph('A', 0.01709f,  0.833594f, 0.10791f,  0.966406f, 1.1695f, 1.0678f, -0.5424f, 1.0339f),
			new Glyph('B', 0.151855f, 0.835938f, 0.223145f, 0.964063f, 0.9153f, 1.0339f, -0.5085f, 0.7797f),
			new Glyph('C', 0.272461f, 0.833594f, 0.352539f, 0.966406f, 1.0339f, 1.0678f, -0.5254f, 0.8983f),
			new Glyph('D', 0.392578f, 0.835938f, 0.481934f, 0.964063f, 1.1525f, 1.0339f, -0.5085f, 1.0169f),
			new Glyph('E', 0.524414f, 0.835938f, 0.600586f, 0.964063f, 0.9831f, 1.0339f, -0.5085f, 0.8475f),
			new Glyph('F', 0.651855f, 0.835938f, 0.723145f, 0.964063f, 0.9153f, 1.0339f, -0.5085f, 0.7797f),
			new Glyph('G', 0.768066f, 0.833594f, 0.856445f, 0.966406f, 1.1356f, 1.0678f, -0.5339f, 1.0000f),
			new Glyph('H', 0.894531f, 0.835938f, 0.97998f,  0.964063f, 1.1017f, 1.0339f, -0.5169f, 0.9661f),
			new Glyph('I', 0.040039f, 0.635938f, 0.084961f, 0.764062f, 0.5763f, 1.0339f, -0.5169f, 0.4407f),
			new Glyph('J', 0.155273f, 0.635156f, 0.219727f, 0.765625f, 0.8305f, 1.0508f, -0.5169f, 0.6949f),
			new Glyph('K', 0.271484f, 0.635938f, 0.353027f, 0.764062f, 1.0508f, 1.0339f, -0.5169f, 0.9153f),
			new Glyph('L', 0.399902f, 0.635938f, 0.475098f, 0.764062f, 0.9661f, 1.0339f, -0.5169f, 0.8305f),
			new Glyph('M', 0.507324f, 0.635938f, 0.617676f, 0.764062f, 1.4237f, 1.0339f, -0.5169f, 1.2881f),
			new Glyph('N', 0.642578f, 0.635156f, 0.731934f, 0.765625f, 1.1525f, 1.0508f, -0.5085f, 1.0169f),
			new Glyph('O', 0.768066f, 0.635156f, 0.856445f, 0.765625f, 1.1356f, 1.0508f, -0.5254f, 1.0000f),
			new Glyph('P', 0.902344f, 0.635156f, 0.972168f, 0.765625f, 0.8983f, 1.0508f, -0.5254f, 0.7627f),
			new Glyph('Q', 0.018066f, 0.432813f, 0.106445f, 0.567187f, 1.1356f, 1.0847f, -0.5424f, 1.0000f),
			new Glyph('R', 0.147461f, 0.435937f, 0.227539f, 0.564063f, 1.0339f, 1.0339f, -0.5254f, 0.8983f),
			new Glyph('S', 0.28418f,  0.433594f, 0.34082f,  0.566406f, 0.7288f, 1.0678f, -0.5424f, 0.5932f),
			new Glyph('T', 0.394531f, 0.433594f, 0.47998f,  0.566406f, 1.1017f, 1.0678f, -0.5508f, 0.9661f),
			new Glyph('U', 0.518066f, 0.435156f, 0.606445f, 0.565625f, 1.1356f, 1.0508f, -0.5169f, 1.0000f),
			new Glyph('V', 0.644531f, 0.435156f, 0.72998f,  0.565625f, 1.1017f, 1.0508f, -0.5169f, 0.9661f),
			new Glyph('W', 0.75f,     0.433594f, 0.875f,    0.566406f, 1.6102f, 1.0678f, -0.5169f, 1.4746f),
			new Glyph('X', 0.893066f, 0.435156f, 0.981445f, 0.565625f, 1.1356f, 1.0508f, -0.5169f, 1.0000f),
			new Glyph('Y', 0.019531f, 0.235938f, 0.10498f,  0.364062f, 1.1017f, 1.0339f, -0.5169f, 0.9661f),
			new Glyph('Z', 0.147949f, 0.233594f, 0.227051f, 0.366406f, 1.0169f, 1.0678f, -0.5000f, 0.8814f),
			new Glyph('1', 0.287598f, 0.235938f, 0.337402f, 0.364062f, 0.6441f, 1.0339f, -0.5000f, 0.5085f),
			new Glyph('2', 0.405762f, 0.232812f, 0.46875f,  0.367188f, 0.8136f, 1.0847f, -0.5169f, 0.6780f),
			new Glyph('3', 0.533203f, 0.232812f, 0.591309f, 0.367188f, 0.7458f, 1.0847f, -0.5339f, 0.6102f),
			new Glyph('4', 0.655273f, 0.235156f, 0.719727f, 0.365625f, 0.8305f, 1.0508f, -0.5169f, 0.6949f),
			new Glyph('5', 0.77832f,  0.230469f, 0.84668f,  0.369531f, 0.8814f, 1.1186f, -0.5678f, 0.7458f),
			new Glyph('6', 0.908203f, 0.232812f, 0.966309f, 0.367188f, 0.7458f, 1.0847f, -0.5339f, 0.6102f),
			new Glyph('7', 0.032227f, 0.030469f, 0.092773f, 0.169531f, 0.7797f, 1.1186f, -0.5593f, 0.6441f),
			new Glyph('8', 0.142578f, 0.032813f, 0.231934f, 0.167188f, 1.1525f, 1.0847f, -0.5254f, 1.0169f),
			new Glyph('9', 0.282715f, 0.032813f, 0.341797f, 0.167188f, 0.7627f, 1.0847f, -0.5254f, 0.6271f),
			new Glyph('0', 0.392578f, 0.032813f, 0.481934f, 0.167188f, 1.1525f, 1.0847f, -0.5254f, 1.0169f),
			new Glyph('?', 0.532715f, 0.033594f, 0.591797f, 0.166406f, 0.7627f, 1.0678f, -0.5085f, 0.6271f),
		};
	}
}
