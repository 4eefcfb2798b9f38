/*
 * Runs the showcase modes in hosts of their own, placed at a fixed spot in the showcase scene, and
 * checks their printed progress and the images they leave.
 */
using System.IO;
using Xunit;

namespace RunicInscriptions.Tests;

[Collection("host")]
public class ShowcaseTests(HostFixture host)
{
    [Fact] // job 13
    public void ScoutPhotographsAroundTheDoor()
    {
        var root = Path.Combine(host.Root, "scout");
        // Scout mode runs for 3000 frames from this spot and reports what it removed, which
        // surfaces it hit, and the renderers it found.
        var printed = HostFixture.Start("frames 3000\n", "--root", root, "--scene", Showcase.Scene, "--at", "569,50,694", "--runes-showcase", "scout");
        Assert.Contains("runes-showcase: removed Bandit (Bandit) at 5 m", printed);
        Assert.Contains("runes-showcase: from (569.00, 51.50, 694.00): 0:15.0m n=(0.0,0.0,-1.0) 'Wall_North'", printed);
        Assert.Contains("runes-showcase: renderer 'Floor'", printed);
        // Scout leaves exactly 40 photographs.
        Assert.Equal(40, Directory.GetFiles(Path.Combine(root, "RunicInscriptions_Showcase"), "scout_*.png").Length);
        Assert.Contains("runes-showcase: done", printed);
    }

    [Fact]
    public void ShowcaseFailsInAnotherScene()
    {
        // Outside the showcase scene the run must fail, not finish.
        var printed = HostFixture.Start("frames 5\n", "--root", Path.Combine(host.Root, "other"), "--scene", "Other", "--runes-showcase", "video");
        Assert.Contains("runes-showcase: FAILED", printed);
        Assert.DoesNotContain("runes-showcase: done", printed);
    }

    [Fact] // job 14
    public void VideoRecordsACarving()
    {
        var output = Path.Combine(host.Root, "video-out");
        var printed = HostFixture.Start("frames 4000\n", "--root", Path.Combine(host.Root, "video"), "--scene", Showcase.Scene,
            "--at", "569,50,694", "--runes-showcase", "video", "--runes-text", "HELLO 42", "--runes-output", output);
        Assert.Contains("runes-showcase: carved 'HELLO 42'", printed);
        // The recording must reach more than 500 jpg frames in a video folder under the given
        // output.
        Assert.True(Directory.GetFiles(Path.Combine(output, "video"), "frame_*.jpg").Length > 500);
        Assert.Contains("runes-showcase: done", printed);
    }
}
