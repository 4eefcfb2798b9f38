/*
 * Checks that carvings are stored per character and per level, survive a restart, and that an
 * unreadable store file is reported and kept aside.
 */
using System.IO;
using Xunit;

namespace RunicInscriptions.Tests;

[Collection("host")]
public class StoreTests(HostFixture host)
{
    [Fact] // job 9
    public void KeepsThemPerCharacterAndLevel()
    {
        host.Fresh("Keep9");
        host.Run("key F6", "key Tab", "click 960 367");
        // The carving made in Keep9 is absent in another level and back on return. Switching
        // character hides it the same way.
        Assert.Empty(HostFixture.Carvings(host.Run("level Keep9b", "screen")));
        Assert.Single(HostFixture.Carvings(host.Run("level Keep9", "screen")));
        Assert.Empty(HostFixture.Carvings(host.Run("character Other9", "screen")));
        Assert.Single(HostFixture.Carvings(host.Run("character Player", "screen")));
        // A new host on the same root must read the carving back from disk.
        var restarted = HostFixture.Start("screen\n", "--root", host.Root, "--scene", "Keep9");
        Assert.Single(HostFixture.Carvings(restarted));
    }

    [Fact]
    public void CopiesAnUnreadableFileAside()
    {
        host.Fresh("Bad");
        // The store file is named after the character, Broken here, and read when that character
        // is selected.
        var path = Path.Combine(host.Root, "BepInEx", "config", "RunicInscriptions", "Broken.txt");
        // The fifth line, Oops, cannot be read, so even the valid entry above it is not shown.
        const string text = "[inscription]\nScene = Bad\nPosition = 0, 1.5, 15\nText = LOST\nOops\n";
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        var printed = host.Run("character Broken", "screen", "character Player");
        Assert.Contains("[Error:Runic Inscriptions] cannot read " + path + ": line 5", printed);
        Assert.Empty(HostFixture.Carvings(printed));
        // The unreadable file is copied unchanged beside itself with .bad added.
        Assert.Equal(text, File.ReadAllText(path + ".bad"));
    }
}
