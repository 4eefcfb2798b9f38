/*
 * Turns inscription text into glyph quads, a mesh and a material, and places the result in the
 * scene. Layout gives each rune a quad in glyph-cell units centred on the origin. BuildMesh scales
 * those quads by the style's size and either keeps them flat or splits each into a grid whose
 * vertices are cast onto the surface through Surface. The material is a copy of a cached template
 * on the game's own shader, or Unity's Standard shader when no such material is loaded, and Apply
 * is what changes it for colour, glow, cutoff and culling. The flat-normal and white textures are
 * made once on first use and then shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace RunicInscriptions;

/// <summary>
/// Turns an inscription into its mesh and material.
///
/// When it conforms, each rune is subdivided and its vertices are projected onto the surface it
/// sits on, so runes that fall over an edge follow it.
/// </summary>
internal static class InscriptionBuilder
{
    /// <summary>
    /// Create names every root this prefix plus the inscription's Id, or plus "Ghost" for a
    /// preview.
    /// </summary>
    public const string RootName = "RunicInscription_";
    const string MainShader = "Custom/Main Set/Main Standard";
    /// <summary>
    /// A conformed rune becomes a 4 by 4 grid: 25 vertices and 32 triangles, instead of 4 vertices
    /// and 2 triangles.
    /// </summary>
    const int    ConformCells = 4;

    static Material      template;
    static Texture2D     flatNormal, white;

    // -------- Laying the text out --------

    internal struct Quad { public Glyph Glyph; public Vector2 Min, Max; }

    /// <summary>Lays the text out in glyph cells, centred on the origin.</summary>
    public static List<Quad> Layout(string text, RuneStyle s, out Vector2 size)
    {
        var quads = new List<Quad>();
        // Null text is treated as empty, and splitting never gives zero lines, so empty text still
        // lays out one line one cell high.
        var lines = (text ?? "").Split('\n');
        size = Vector2.zero;

        if (!s.Vertical)
        {
            float pitch = 1f + s.LineSpacing;
            float[] widths = lines.Select(l => LineWidth(l, s.Spacing)).ToArray();
            float maxW = widths.Length == 0 ? 0 : widths.Max();
            // Line heights of 1 plus the gaps between lines, e.g. two lines with LineSpacing 0.35
            // give 2.35.
            float totalH = lines.Length * 1f + (lines.Length - 1) * s.LineSpacing;
            size = new Vector2(maxW, totalH);

            for (int r = 0; r < lines.Length; r++)
            {
                // Rows run downward from the top and stay symmetric about the origin: with totalH
                // 2.35 the rows sit at 0.675 and -0.675.
                float baseline = totalH / 2f - 0.5f - r * pitch;
                // Left starts at the block's left edge, Right ends the line at the right edge, and
                // Center centres each line by its own width.
                float pen = s.Align == Align.Left ? -maxW / 2f
                          : s.Align == Align.Right ? maxW / 2f - widths[r]
                          : -widths[r] / 2f;
                bool first = true;
                foreach (char ch in lines[r])
                {
                    // Spacing goes only between characters, the same way LineWidth counts it, so
                    // the pen ends exactly at the measured width.
                    if (!first) pen += s.Spacing;
                    first = false;
                    // A character with no glyph, such as a space, takes up SpaceAdvance and adds
                    // no quad.
                    if (!RuneGlyphs.TryGet(ch, out var g)) { pen += RuneGlyphs.SpaceAdvance; continue; }
                    // The cell is wider than the ink advance, so it is centred over the ink and
                    // overhangs by the same amount on both sides.
                    float x = pen - (g.Width - g.Ink) / 2f;
                    float y = baseline - g.Top;
                    quads.Add(new Quad { Glyph = g, Min = new Vector2(x, y - g.Height), Max = new Vector2(x + g.Width, y) });
                    pen += g.Ink;
                }
            }
        }
        else
        {
            // Vertical: each line runs down, the next one to its right.
            float pitch = 1.15f + s.LineSpacing;
            float[] heights = lines.Select(l => ColumnHeight(l, s.Spacing)).ToArray();
            float maxH = heights.Length == 0 ? 0 : heights.Max();
            float totalW = lines.Length * 1.15f + (lines.Length - 1) * s.LineSpacing;
            size = new Vector2(totalW, maxH);

            for (int c = 0; c < lines.Length; c++)
            {
                // Here baseline is the x centre of column c: columns 1.15 wide plus LineSpacing,
                // laid out from left to right.
                float baseline = -totalW / 2f + 0.575f + c * pitch;
                // Left aligns the columns to the top, Right to the bottom, and Center centres each
                // column by its own height.
                float pen = s.Align == Align.Left ? maxH / 2f
                          : s.Align == Align.Right ? -maxH / 2f + heights[c]
                          : heights[c] / 2f;
                bool first = true;
                foreach (char ch in lines[c])
                {
                    if (!first) pen -= s.Spacing;
                    first = false;
                    if (!RuneGlyphs.TryGet(ch, out var g)) { pen -= RuneGlyphs.SpaceAdvance; continue; }
                    // Every rune takes one full unit of height whatever its ink, and its top sits
                    // half a unit below the pen.
                    float y = pen - 0.5f - g.Top;
                    quads.Add(new Quad { Glyph = g,
                        Min = new Vector2(baseline - g.Width / 2f, y - g.Height),
                        Max = new Vector2(baseline + g.Width / 2f, y) });
                    pen -= 1f;
                }
            }
        }
        return quads;
    }

    /// <summary>
    /// Gives the same advance that Layout moves the pen by, e.g. three runes of ink 0.5 with
    /// spacing 0.18 measure 1.5 + 0.36 = 1.86.
    /// </summary>
    static float LineWidth(string line, float spacing)
    {
        float w = 0;
        for (int i = 0; i < line.Length; i++)
        {
            if (i > 0) w += spacing;
            w += RuneGlyphs.TryGet(line[i], out var g) ? g.Ink : RuneGlyphs.SpaceAdvance;
        }
        return w;
    }

    /// <summary>The height one line takes when it is laid out vertically.</summary>
    static float ColumnHeight(string line, float spacing)
    {
        float h = 0;
        for (int i = 0; i < line.Length; i++)
        {
            if (i > 0) h += spacing;
            h += RuneGlyphs.TryGet(line[i], out _) ? 1f : RuneGlyphs.SpaceAdvance;
        }
        return h;
    }

    // -------- Meshes --------

    /// <summary>Builds the vertices in the local frame of the given transform.</summary>
    public static Mesh BuildMesh(Inscription ins, Transform frame, out Vector2 sizeMetres, Mesh reuse = null)
    {
        var s = ins.Style;
        var quads = Layout(ins.Text, s, out var size);
        // Layout works in glyph cells, and Size converts them to metres.
        sizeMetres = size * s.Size;

        // Conforming only happens for an inscription placed on a surface; one standing free is
        // always a flat plate.
        bool conform = ins.OnSurface && s.Conform;
        int  cells   = conform ? ConformCells : 1;

        var verts = new List<Vector3>();
        var uvs   = new List<Vector2>();
        var tris  = new List<int>();
        Vector3 fwd = frame.forward;

        foreach (var q in quads)
        {
            int baseIdx = verts.Count;
            for (int gy = 0; gy <= cells; gy++)
                for (int gx = 0; gx <= cells; gx++)
                {
                    float tX = gx / (float)cells, tY = gy / (float)cells;
                    Vector3 local = new Vector3(Mathf.Lerp(q.Min.x, q.Max.x, tX),
                                                Mathf.Lerp(q.Min.y, q.Max.y, tY), 0f) * s.Size;
                    if (conform) local = Project(frame, local, s.Offset, fwd, s.Size);
                    else if (ins.OnSurface) local.z = -s.Offset;
                    verts.Add(local);
                    // The UVs use the same tX and tY, so the glyph's atlas rectangle stretches
                    // evenly over the grid.
                    uvs.Add(new Vector2(Mathf.Lerp(q.Glyph.UvMin.x, q.Glyph.UvMax.x, tX),
                                        Mathf.Lerp(q.Glyph.UvMin.y, q.Glyph.UvMax.y, tY)));
                }
            for (int gy = 0; gy < cells; gy++)
                for (int gx = 0; gx < cells; gx++)
                {
                    // a is the grid corner, b the next one along the row, c the corner above a and
                    // d the corner above b; each cell becomes triangles a-c-d and a-d-b.
                    int a = baseIdx + gy * (cells + 1) + gx, b = a + 1, c = a + cells + 1, d = c + 1;
                    tris.AddRange(new[] { a, c, d, a, d, b });
                }
        }

        var mesh = reuse != null ? reuse : new Mesh { name = "mdl_runicInscription" };
        // Clear removes the old data from a mesh that is reused.
        mesh.Clear();
        // Vertices past 65000 go beyond 16-bit indices; with 25 vertices per conformed rune that
        // point is reached at 2601 runes.
        if (verts.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
        mesh.SetVertices(verts);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        // Conformed vertices are bent over the surface, but every normal is set to the frame's -z,
        // so the runes are lit as one flat plate.
        if (conform) mesh.SetNormals(Enumerable.Repeat(new Vector3(0, 0, -1), verts.Count).ToList());
        // Tangents are computed from the normals and UVs, so they have to come after the final
        // normals.
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Puts a vertex back on the surface along the frame's forward axis, and lifts it off by the
    /// offset. Characters are ignored by the rays.
    /// </summary>
    static Vector3 Project(Transform frame, Vector3 local, float offset, Vector3 fwd, float size)
    {
        // The search distance grows with rune size, and never goes below 0.5 m: at Size 0.35 the
        // ray starts 0.7 m behind the vertex and reaches 0.7 m past it.
        float reach = Mathf.Max(0.5f, size * 2f);
        var origin = frame.TransformPoint(local) - fwd * reach;
        if (Surface.Cast(new Ray(origin, fwd), reach * 2f, out var hit))
            return frame.InverseTransformPoint(hit.point - fwd * offset);
        // When the ray finds nothing, the vertex stays flat at the offset, the same as when
        // conforming is off.
        local.z = -offset;
        return local;
    }

    // -------- Material --------

    public static Material BuildMaterial(RuneStyle s)
    {
        var m = MakeBase();
        Apply(m, s, 1f);
        return m;
    }

    public static void Apply(Material m, RuneStyle s, float glowFactor)
    {
        // Paint blends the surface from a dark stone tone towards the chosen colour.
        Color c = s.Color;
        // The tint is a blend from the dark base to the colour by Paint: Paint 0.6 on (0.82, 0.2,
        // 1) gives about (0.52, 0.14, 0.62).
        Color tint = Color.Lerp(new Color(0.06f, 0.05f, 0.05f), c, Mathf.Clamp01(s.Paint));
        tint.a = 1f;
        m.SetColor("_Color", tint);
        // Emission is the colour times Brightness and glowFactor, so it can go past 1;
        // BuildMaterial passes a factor of 1.
        Color glow = c * (s.Brightness * glowFactor);
        glow.a = 1f;
        m.SetColor("_EmissionColor", glow);
        // The keyword follows Brightness alone, so a glowFactor of 0 leaves emission on but black.
        if (s.Brightness > 0) m.EnableKeyword("_EMISSION"); else m.DisableKeyword("_EMISSION");
        // Alpha test drops atlas pixels below the cutoff, so thicker strokes need a lower cutoff:
        // Thickness 0 gives 0.8, 0.5 gives 0.5 and 1 gives 0.2.
        m.SetFloat("_Cutoff", Mathf.Lerp(0.8f, 0.2f, Mathf.Clamp01(s.Thickness)));
        m.SetFloat("_Cull", s.DoubleSided ? (float)CullMode.Off : (float)CullMode.Back);
    }

    static Material MakeBase()
    {
        var tmpl = Template();
        Material m;
        if (tmpl != null)
        {
            m = new Material(tmpl);
            m.name = "mat_runicInscription";
            // The list takes the place of all the template's keywords, so none of its features are
            // carried over.
            m.shaderKeywords = new[]
            {
                "_ALPHATEST_ON", "_CUTOFF", "_EMISSION", "_EMISSION_TEXTURED", "_WETNESS_NONE"
            };
            // 2450 is Unity's AlphaTest queue, drawn after opaque geometry.
            m.renderQueue = 2450;

            // The atlas is both albedo and emission map, so only the rune strokes glow.
            m.SetTexture("_MainTex", RuneGlyphs.Atlas);
            m.SetTexture("_EmissionTex", RuneGlyphs.Atlas);
            m.SetTexture("_NormTex", FlatNormal());
            m.SetTexture("_DetNormTex", FlatNormal());
            m.SetTexture("_GenTex", White());
            foreach (string p in new[] { "_DetTex", "_DetMaskTex", "_SpecColorTex",
                                         "_ParallaxMap", "_OcclusionMap" })
            {
                // HasProperty checks that the property exists before a texture is cleared on it.
                if (m.HasProperty(p)) m.SetTexture(p, null);
            }
            m.SetColor("_SpecColor", new Color(0.25f, 0.25f, 0.25f, 1f));

            // Nothing must displace, wet or pulse the inscription.
            foreach (var (prop, val) in new (string, float)[]
            {
                ("_Mode", 1f), ("_POM", 0f), ("_DoubleFaced", 0f),
                ("_ZWrite", 1f), ("_SrcBlend", 1f), ("_DstBlend", 0f),
                ("_Glossiness", 0.4f), ("_GlossMin", 0f), ("_GlossMax", 1f),
                ("_SmoothMin", 0f), ("_SmoothMax", 1f), ("_SpecBoost", 0f), ("_Metallic", 0f),
                ("_ReflectionRemoval", 0.9f), ("_OcclusionStrength", 0f),
                ("_EmitPulse", 0f), ("_PulsateEmission", 0f), ("_EmitScroll", 0f),
                ("_Wetness", 0f), ("_Snow", 0f), ("_EmitGIBoost", 1f),
                ("_BumpScale", 0f), ("_NormStr", 0f), ("_DetNormStr", 0f),
            })
            {
                if (m.HasProperty(prop)) m.SetFloat(prop, val);
            }
        }
        else
        {
            var sh = Shader.Find("Standard");
            m = new Material(sh) { name = "mat_runicInscription_std" };
            // In the Standard shader, mode 1 is Cutout, and it goes with the _ALPHATEST_ON
            // keyword.
            m.SetFloat("_Mode", 1f);
            m.EnableKeyword("_ALPHATEST_ON");
            m.SetTexture("_MainTex", RuneGlyphs.Atlas);
            m.SetTexture("_EmissionMap", RuneGlyphs.Atlas);
            m.renderQueue = 2450;
        }
        return m;
    }

    /// <summary>
    /// A copy of a loaded material on the game's 'Custom/Main Set/Main Standard' shader,
    /// the rune atlas material preferred.
    /// </summary>
    static Material Template()
    {
        // A template that has been found is kept; while none is found, each call searches again
        // and logs the warning again.
        if (template != null) return template;
        // The game's own material first; Unity's Standard shader is the fallback when none is loaded.
        var hosts = Resources.FindObjectsOfTypeAll<Material>()
                     .Where(x => x != null && x.shader != null && x.shader.name == MainShader).ToList();
        // The runes atlas material is chosen first, then a stone-and-wood atlas, then any material
        // on the shader.
        var tmpl = hosts.FirstOrDefault(x => x.name == "mat_env_atlasRunesA")
                 ?? hosts.FirstOrDefault(x => x.name.StartsWith("mat_env_atlasStoneWood"))
                 ?? hosts.FirstOrDefault();
        if (tmpl != null)
        {
            template = new Material(tmpl) { name = "mat_runicInscription_template" };
            Plugin.Log.LogMessage("material template from the game's '" + MainShader + "'");
        }
        else
        {
            template = null;
            Plugin.Log.LogWarning("no material on '" + MainShader + "' loaded: Unity's Standard shader instead");
        }
        return template;
    }

    static Texture2D FlatNormal() =>
        flatNormal != null ? flatNormal : (flatNormal = Solid(new Color(0.5f, 0.5f, 1f, 0.5f), true));

    static Texture2D White() =>
        white != null ? white : (white = Solid(Color.white, false));

    static Texture2D Solid(Color c, bool linear)
    {
        // A 4 by 4 texture with no mipmaps, the same colour in every pixel.
        var t = new Texture2D(4, 4, TextureFormat.RGBA32, false, linear);
        t.SetPixels(Enumerable.Repeat(c, 16).ToArray());
        t.Apply();
        return t;
    }

    public static InscriptionView Create(Inscription ins, bool ghost = false)
    {
        var go = new GameObject(RootName + (ghost ? "Ghost" : ins.Id));
        // The pose is set before Init runs, so Init already finds the transform at the
        // inscription's place.
        go.transform.SetPositionAndRotation(ins.Position, ins.Rotation);
        var v = go.AddComponent<InscriptionView>();
        v.Init(ins, ghost);
        return v;
    }
}

/// <summary>The ray casting the mod uses, kept off every character.</summary>
internal static class Surface
{
    /// <summary>
    /// The environment layers, without the characters.
    /// </summary>
    public static int Mask
    {
        get
        {
            int m = Global.FullEnvironmentMask;
            // A mask of 0 would hit nothing, so all layers are used instead, minus the characters.
            if (m == 0) m = ~0;
            return m & ~Global.CharactersMask;
        }
    }

    public static bool Cast(Ray ray, float distance, out RaycastHit best)
    {
        best = default;
        float closest = float.MaxValue;
        // RaycastAll returns its hits in no fixed order, so the nearest one is looked for; trigger
        // colliders are never hit.
        foreach (var hit in Physics.RaycastAll(ray, distance, Mask, QueryTriggerInteraction.Ignore))
        {
            if (hit.distance >= closest) continue;
            // Colliders under a Character are skipped even on layers the mask lets through.
            if (hit.collider.GetComponentInParent<Character>() != null) continue;
            best = hit; closest = hit.distance;
        }
        // False when nothing was kept, and best is then left at its default.
        return closest < float.MaxValue;
    }
}
