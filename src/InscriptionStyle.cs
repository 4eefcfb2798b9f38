using UnityEngine;

namespace RunicInscriptions;

public enum Align { Left, Center, Right }

/// <summary>
/// Everything that shapes one inscription. Kept apart from the text and from its place so the
/// style can be copied to another one.
/// </summary>
[System.Serializable]
public class RuneStyle
{
    /// <summary>
    /// Layout works in glyph cells. BuildMesh multiplies by Size, so 2 by 1 cells at 0.35 comes to
    /// 0.7 by 0.35 m.
    /// </summary>
    public float Size         = 0.35f;   // metres of a glyph cell
    public float Spacing      = 0.18f;   // gap between two runes, in cells
    public float LineSpacing  = 0.35f;
    public Align Align        = Align.Center;

    public bool  Vertical;               // read top to bottom, then left to right
    /// <summary>
    /// Mapped to the alpha cutoff: 0 gives 0.8, 1 gives 0.2, and 0.5 gives 0.5.
    /// </summary>
    public float Thickness    = 0.5f;    // stroke width, 0 = razor thin

    public Color Color        = new Color(0.82f, 0.2f, 1f);
    /// <summary>
    /// At 0 the emission keyword is turned off and the runes do not glow.
    /// </summary>
    public float Brightness   = 4.3f;    // emission, can exceed 1
    public float Paint        = 0.6f;    // how much of the colour shows against the dark base
    public bool  Pulse;
    public float PulseSpeed   = 1f;
    public bool  Light;                  // a light of its own around the runes
    public float LightRange   = 3f;
    public float LightIntensity = 1f;

    public bool  Conform      = true;    // each rune follows the surface it sits on
    /// <summary>
    /// Metres, towards the front of the surface.
    /// </summary>
    public float Offset       = 0.012f;  // stand-off from the surface
    public bool DoubleSided   = false; // back face not culled, visible from both sides

    /// <summary>
    /// A shallow copy is enough, because every field is a value type, so the copy shares nothing
    /// with the source.
    /// </summary>
    public RuneStyle Clone() => (RuneStyle)MemberwiseClone();
}

[System.Serializable]
public class Inscription
{
    public string Id;
    public string Scene;
    public string     Text;
    public Vector3    Position;
    public Quaternion Rotation = Quaternion.identity;
    /// <summary>
    /// When false, the runes are neither conformed nor offset.
    /// </summary>
    public bool       OnSurface = true;
    public RuneStyle  Style = new RuneStyle();
    /// <summary>
    /// UTC ticks. InscriptionStore.Last sorts by this value.
    /// </summary>
    public long       Created;
}

/// <summary>Named colour looks an inscription can start from.</summary>
internal static class Presets
{
    public sealed class Preset
    {
        public string Name;
        public Color  Color;
        public float  Brightness;
        public float  Paint;
    }

    /// <summary>
    /// Arcane matches the RuneStyle defaults. Entries with Brightness 0 are painted only and do not
    /// glow.
    /// </summary>
    public static readonly Preset[] All =
    {
        new Preset { Name = "Arcane", Color = new Color(0.82f, 0.2f, 1f),     Brightness = 4.3f, Paint = 0.6f },
        new Preset { Name = "Fire",   Color = new Color(1f, 0.42f, 0.08f),    Brightness = 4f,   Paint = 0.5f },
        new Preset { Name = "Frost",  Color = new Color(0.35f, 0.8f, 1f),     Brightness = 3.5f, Paint = 0.6f },
        new Preset { Name = "Light",  Color = new Color(1f, 0.85f, 0.45f),    Brightness = 3f,   Paint = 0.7f },
        new Preset { Name = "Decay",  Color = new Color(0.45f, 1f, 0.3f),     Brightness = 3f,   Paint = 0.5f },
        new Preset { Name = "Blood",  Color = new Color(0.6f, 0.02f, 0.02f),  Brightness = 0f,   Paint = 0.9f },
        new Preset { Name = "Chalk",  Color = new Color(0.9f, 0.88f, 0.82f),  Brightness = 0f,   Paint = 1f },
        new Preset { Name = "Carved", Color = new Color(0.12f, 0.1f, 0.09f),  Brightness = 0f,   Paint = 1f },
    };
}
