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
}
