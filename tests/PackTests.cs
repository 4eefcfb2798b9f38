/*
 * Covers rune packs from four sources: .runes files found under BepInEx/plugins at start, text and
 * files added through RunicInscriptionsAPI by other mods, and files exported from the window. Each
 * pack is recorded in Packs.Loaded under its name or path. Each inscription in a pack gets an id
 * of that name plus "#" and its index in the text. Pack inscriptions give way to the player's own
 * inscriptions with the same id.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace RunicInscriptions.Tests;

[Collection("host")]
public class PackTests(HostFixture host)
{
    [Fact] // job 10
    public void LoadsThePacksUnderPlugins()
    {
        // A root of its own means the start-up scan sees only these two packs.
        var plugins = Path.Combine(host.Root, "packs10", "BepInEx", "plugins");
        var pack = Path.Combine(plugins, "mod", "ruins.runes");
        Directory.CreateDirectory(Path.GetDirectoryName(pack));
        File.WriteAllText(pack, "[inscription]\nScene = Ruins\nPosition = 0, 1.5, 15\nText = HI\n");
        // A broken pack is only logged with its line, and the good pack in the subfolder still
        // loads.
        File.WriteAllText(Path.Combine(plugins, "broken.runes"), "[ruins]\n");
        var printed = HostFixture.Start("screen\n", "--root", Path.Combine(host.Root, "packs10"), "--scene", "Ruins");
        Assert.Contains("[Error:Runic Inscriptions] pack " + Path.Combine(plugins, "broken.runes") + ": line 1", printed);
        // The only carving shown is the nested pack's single inscription, named by its path and
        // index 0.
        Assert.StartsWith("screen: mesh RunicInscription_" + pack + "#0 at (0.00, 1.50, 15.00)", Assert.Single(HostFixture.Carvings(printed)));
    }

    [Fact] // job 11
    public void OtherModsAddPacks()
    {
        host.Fresh("Api11");
        // AddPack returns how many inscriptions it kept.
        Assert.Equal(1, RunicInscriptionsAPI.AddPack("tests.api", "[inscription]\nScene = Api11\nPosition = 0, 1.5, 15\nText = HELLO\n"));
        Assert.Contains("mesh RunicInscription_tests.api#0 at (0.00, 1.50, 15.00)", host.Run("screen"));
        var ins = Packs.Loaded["tests.api"].Single(); // written by hand: the rest keeps its defaults
        // Fields the pack omits keep their defaults: identity rotation, on a surface, size 0.35,
        // centred.
        Assert.Equal((UnityEngine.Quaternion.identity, true, 0.35f, Align.Center), (ins.Rotation, ins.OnSurface, ins.Style.Size, ins.Style.Align));
        Assert.Equal(1, RunicInscriptionsAPI.LoadedPacks["tests.api"]);
        var file = Path.Combine(host.Root, "api.runes");
        File.WriteAllText(file, "[inscription]\nScene = Api11b\nText = A\n[inscription]\nScene = Api11b\nText = B\n");
        Assert.Equal(2, RunicInscriptionsAPI.AddPackFile(file));
        Assert.Equal(2, RunicInscriptionsAPI.LoadedPacks[file]);
        Assert.Throws<FileNotFoundException>(() => RunicInscriptionsAPI.AddPackResource(typeof(Plugin).Assembly, "none.runes"));
        // ExportCharacter returns the path of the file it wrote, and the file opens with a header
        // naming the character.
        Assert.StartsWith("# Exported from the character \"Player\"", File.ReadAllText(RunicInscriptionsAPI.ExportCharacter()));
    }

    [Fact] // job 12
    public void ExportsFromTheWindow()
    {
        host.Fresh("Export12");
        // Carves as a new character, then scrolls the window down to reach Export all.
        host.Run("character Exporter", "look 0 10", "key F6", "key Tab", "click 960 367", "key Tab", "click Look", "wheel -100", "click Export all");
        var file = Directory.GetFiles(Packs.ExportFolder, "Exporter_*.runes").Single();
        Assert.StartsWith("# Exported from the character \"Exporter\" (Exporter) on ", File.ReadAllText(file));
        // Switching back to Player means the export is read as another character's pack.
        host.Run("character Player");
        Assert.Equal(1, RunicInscriptionsAPI.AddPackFile(file));
        // The carving was made with the default text OUTWARD.
        Assert.Equal("OUTWARD", Packs.Loaded[file].Single().Text);
    }

    [Fact]
    public void PacksNameDropAndYieldToOwnInscriptions()
    {
        host.Fresh("Packs");
        host.Run("key F6", "key Tab", "click 960 367", "key F6");
        var own = host.Own("Packs").Single().Id;
        // There are four entries: one reusing the player's own id, one in this scene, one with no
        // Scene and one with no Text. Only the first two are kept, hence the count of 2.
        var text = $"[inscription]\nId = {own}\nScene = Packs\nPosition = 5, 1.5, 15\nText = MINE\n" +
            "[inscription]\nScene = Packs\nPosition = -5, 1.5, 15\nText = THEIRS\n" +
            "[inscription]\nPosition = 0, 1, 15\nText = NOWHERE\n[inscription]\nScene = Packs\n";
        Assert.Equal(2, RunicInscriptionsAPI.AddPack("tests.packs", text));
        // A second pack under a name already loaded adds nothing.
        Assert.Equal(0, RunicInscriptionsAPI.AddPack("tests.packs", "[inscription]\nScene = Packs\nText = AGAIN\n"));
        // The second entry keeps the index 1 it had in the text. The reused id stays as written.
        Assert.Equal(new[] { own, "tests.packs#1" }, Packs.Loaded["tests.packs"].Select(i => i.Id));
        var shown = HostFixture.Carvings(host.Run("screen"));
        Assert.Equal(2, shown.Length);
        // The own inscription stays where it was carved, not at the pack's (5, 1.5, 15), and MINE
        // adds no second mesh.
        Assert.Contains(shown, l => l.Contains("RunicInscription_" + own + " at (0.00, 1.72, 15.00)"));
        Assert.Contains(shown, l => l.Contains("RunicInscription_tests.packs#1 at (-5.00, 1.50, 15.00)"));
        // The mod setting hides pack carvings and leaves only the player's own.
        Assert.Single(HostFixture.Carvings(host.Run("config Mods Show Inscriptions From Mods false", "screen")));
        Assert.Equal(2, HostFixture.Carvings(host.Run("config Mods Show Inscriptions From Mods true", "screen")).Length);
    }
}
