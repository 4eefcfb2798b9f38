/*
 * Checks the text side of carving: folding typed text into runes, laying glyphs out in lines or
 * columns, building meshes that stay flat or follow a wall, and writing and reading the text
 * format. Most of these call static code directly. Only the mesh test needs the shared host, and
 * it uses a fresh scene.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RunicInscriptions.Tests;

[Collection("host")]
public class FormatTests(HostFixture host)
{
    [Fact]
    public void NormalizeFoldsAccentsAndCountsWhatItDrops()
    {
        // Accents fold to plain capitals, and Œ, ß and æ expand to OE, SS and AE. The tab becomes
        // a space, and \r\n becomes \n. The comma, the & and ☺ are dropped, which gives the count
        // of 3. The tab and \r are converted rather than counted.
        Assert.Equal("CREME BRULEE OEUVRE  STRASSE AE PINATA\n?1", RuneGlyphs.Normalize("Crème brûlée,\tŒuvre & straße æ piñata☺\r\n?1", out var dropped));
        Assert.Equal(3, dropped);
    }

    [Fact]
    public void LaysOutLinesAndColumns()
    {
        RuneGlyphs.TryGet('A', out var a);
        RuneGlyphs.TryGet('B', out var b);
        var s = new RuneStyle();
        var ab = InscriptionBuilder.Layout("A B", s, out var size);
        // The width adds the ink of A and of B, 0.6 for the space, and one Spacing on each side of
        // the space. A single line is 1 high.
        Assert.Equal(new Vector2(a.Ink + 0.6f + b.Ink + 2 * s.Spacing, 1f), size);
        // The layout is centred, so the line ends at size.x / 2. B is quad 1, so the space makes
        // no quad. Each quad is the glyph's full Width, with the ink centred inside it.
        Assert.Equal(size.x / 2, ab[1].Max.x - (b.Width - b.Ink) / 2, 4); // B's ink ends where the line was measured to
        foreach (var (align, side) in new[] { (Align.Left, -1), (Align.Center, 0), (Align.Right, 1) })
        {
            s.Align = align;
            var q = InscriptionBuilder.Layout("A\nBB", s, out size)[0];
            // The longest line, BB, sets the width. The height of 2.35 for two lines follows from
            // the default LineSpacing.
            Assert.Equal(new Vector2(2 * b.Ink + s.Spacing, 2.35f), size);
            // When aligned left, A's centre sits at -(size.x - a.Ink) / 2, so its ink touches the
            // left edge. Centred gives 0, and right gives the mirror value.
            Assert.Equal(side * (size.x - a.Ink) / 2, (q.Min.x + q.Max.x) / 2, 4); // the ink of A against its side
        }
        s.Vertical = true;
        var c = InscriptionBuilder.Layout("AB\nC", s, out size);
        // In vertical mode each line becomes a column, so AB and C stand side by side.
        Assert.Equal(new Vector2(2.65f, 2.18f), size);
        // The first line is the left column, at x = -0.75. A and B share that column, and C sits
        // at +0.75.
        Assert.Equal(new[] { -0.75f, -0.75f, 0.75f }, c.Select(q => (float)Math.Round((q.Min.x + q.Max.x) / 2, 4)));
        Assert.True(c[0].Min.y > c[1].Max.y);
    }

    [Fact]
    public void BuildsMeshesFlatInTheAirOrFollowingTheSurface()
    {
        host.Fresh("Mesh");
        var frame = new GameObject("frame").transform;
        frame.position = new Vector3(0f, 3.9f, 14.9f); // 10 cm before the north wall, 10 cm under its top
        var ins = new Inscription { Text = "I", Style = new RuneStyle { Size = 1f, Conform = false } };
        // Rebuilds the mesh from the current settings and returns each vertex z, rounded to the
        // millimetre.
        float[] Z() => InscriptionBuilder.BuildMesh(ins, frame, out _).vertices.Select(v => (float)Math.Round(v.z, 3)).ToArray();
        // This is on a surface but not conforming: one flat quad of 4 vertices, all set 0.012
        // along z.
        Assert.Equal(Enumerable.Repeat(-0.012f, 4), Z());
        ins.OnSurface = false;
        // In the air there is no offset, so every z is 0.
        Assert.Equal(Enumerable.Repeat(0f, 4), Z());
        ins.OnSurface = ins.Style.Conform = true;
        var z = Z();
        // When conforming, the glyph becomes a grid of 25 vertices.
        Assert.Equal(25, z.Length);
        // 15 vertices land on the wall, 0.1 m away, less the same 0.012 offset, which gives 0.088.
        Assert.Equal(15, z.Count(v => v == 0.088f)); // onto the wall
        Assert.Equal(10, z.Count(v => v == -0.012f)); // above its top edge: left flat
        InscriptionBuilder.BuildMesh(ins, frame, out var metres);
        RuneGlyphs.TryGet('I', out var i);
        // The reported size in metres is the ink width by 1 line when Size is 1.
        Assert.Equal(new Vector2(i.Ink, 1f), metres);
        // The frame is removed so it does not stay in the scene the host keeps.
        UnityEngine.Object.Destroy(frame.gameObject);
    }

    [Fact]
    public void WritesAndReadsBackEveryField()
    {
        var ins = new Inscription
        {
            Id = "x1", Scene = "S", Text = " A\\B\nC\t ", Position = new Vector3(1.5f, -2f, 3.25f),
            Rotation = new Quaternion(0f, 0.7071068f, 0f, 0.7071068f), OnSurface = false, Created = 638000000000000001,
            Style = new RuneStyle
            {
                Size = 1.25f, Spacing = -0.1f, LineSpacing = 0.9f, Align = Align.Right, Vertical = true, Thickness = 0.1f,
                Color = new Color(0.1f, 0.2f, 0.3f, 0.4f), Brightness = 0f, Paint = 1f, Pulse = true, PulseSpeed = 2.5f,
                Light = true, LightRange = 7f, LightIntensity = 3f, Conform = false, Offset = 0.05f, DoubleSided = true,
            },
        };
        // Text holds a leading and a trailing space, a backslash, a newline and a tab, so escaping
        // in Write and Read is exercised.
        var back = TextFormat.Read(TextFormat.Write(new[] { ins })).Single();
        // Reflection walks every public field of Inscription, except Style, and every field of
        // RuneStyle.
        foreach (var (f, from, to, plain) in typeof(Inscription).GetFields().Where(f => f.Name != "Style").Select(f => (f, (object)ins, (object)back, (object)new Inscription()))
            .Concat(typeof(RuneStyle).GetFields().Select(f => (f, (object)ins.Style, (object)back.Style, (object)new RuneStyle()))))
        {
            // Every field must be set away from its default, so a field that Write skipped could
            // not pass by accident. A newly added field needs a non-default value above.
            Assert.NotEqual(f.GetValue(plain), f.GetValue(from));
            Assert.Equal(f.GetValue(from), f.GetValue(to));
        }
    }

    [Fact]
    public void NamesTheLineOfWhatItCannotRead()
    {
        // Each bad text is paired with the line the error must name. The cases are a non-number, a
        // key before any section, an unknown section, an unknown key, a vector of two components,
        // a trailing backslash, a numeric Align and a non-boolean Pulse. Blank lines still count.
        foreach (var (text, line) in new[]
        {
            ("[inscription]\nScene = A\n\nSize = big\n", 4), ("# a pack\nText = A\n", 2), ("[inscription]\n[ruins]\n", 2),
            ("[inscription]\nColour = 1, 0, 0\n", 2), ("[inscription]\nPosition = 1, 2\n", 2),
            ("[inscription]\nText = A\\\n", 2), ("[inscription]\nAlign = 2\n", 2), ("[inscription]\nPulse = yes\n", 2),
        })
            Assert.StartsWith("line " + line + ": ", Assert.Throws<FormatException>(() => TextFormat.Read(text)).Message);
    }
}
