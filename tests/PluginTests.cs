/*
 * Checks that the plugin starts, writes its config file, and reads and clamps a config file
 * written beforehand.
 */
using Xunit;

namespace RunicInscriptions.Tests;

[Collection("host")]
public class PluginTests(HostFixture host)
{
    [Fact]
    public void LoadsAndSaysItIsReady()
    {
        Assert.Contains("ready (F6 opens the window)", host.Started);
        Assert.True(System.IO.File.Exists(System.IO.Path.Combine(host.Root, "BepInEx", "config", Plugin.GUID + ".cfg")));
    }

    [Fact]
    public void ReadsAWrittenConfigAndClampsIt()
    {
        var cfg = System.IO.Path.Combine(host.Root, "cfg", "BepInEx", "config", Plugin.GUID + ".cfg");
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(cfg));
        // 0.95 is out of range and is expected back as 0.85, written into the file.
        System.IO.File.WriteAllText(cfg, "[General]\nWindow Key = F7\nCrosshair Height = 0.95\n");
        var printed = HostFixture.Start("key F7\nscreen\n", "--root", System.IO.Path.Combine(host.Root, "cfg"));
        Assert.Contains("ready (F7 opens the window)", printed);
        Assert.Contains("'Runic Inscriptions' window", printed);
        Assert.Contains("Crosshair Height = 0.85\n", System.IO.File.ReadAllText(cfg));
    }
}
