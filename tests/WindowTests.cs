/*
 * Drives the carving window through host commands (keys, clicks at screen points or on labelled
 * controls, mouse wheel, frames to wait) and checks what is drawn and what is stored for the
 * player. Each test starts with host.Fresh in a scene of its own and checks the result through
 * host.Own for that scene. Several tests end with level Idle, which leaves the scene behind them.
 */
using System.Linq;
using RunicInscriptions;
using UnityEngine;
using Xunit;

namespace RunicInscriptions.Tests;

[Collection("host")]
public class WindowTests(HostFixture host)
{
    const string Carve = "click 960 367"; // the crosshair, on the north wall with `look 0 10`

    [Fact] // job 2
    public void OpensAndClosesTheWindow()
    {
        host.Fresh("Open2");
        var ui = Plugin.LocalCharacter().CharacterUI;
        var shown = host.Run("key F6", "screen");
        Assert.Contains("'Runic Inscriptions' window", shown);
        // The textbox mark recorded while drawing must be the same as the one the screen dump
        // prints.
        Assert.Contains("'OUTWARD' textarea " + RuneWindow.Instance.Marks["textbox"], shown); // marked where it is drawn
        Assert.True(ui.IsMenuFocused);
        // The first Escape only leaves the text field, and the window stays open.
        host.Run("click OUTWARD", "key Escape");
        Assert.True(RuneWindow.Instance.Open);
        host.Run("key Escape");
        Assert.False(RuneWindow.Instance.Open || ui.IsMenuFocused);
        // F6 opens and then closes the window. F6 again while the game menu is on must not open
        // it.
        host.Run("key F6", "key F6", "menu on", "key F6", "menu off");
        Assert.False(RuneWindow.Instance.Open);
        // Changing level closes an open window.
        host.Run("key F6", "level Open2b");
        Assert.False(RuneWindow.Instance.Open);
    }

    [Fact] // job 3
    public void WritesTheText()
    {
        host.Fresh("Write3");
        // The typed accents fold into the text, and the ! has no rune, so it is reported as left
        // out. A is appended, and Line followed by Del leaves no trace.
        var shown = host.Run("key F6", "click OUTWARD", "type  é œ!", "key Escape", "click A", "click Line", "click Del", "screen");
        Assert.Contains("'1 character(s) without a rune are left out", shown);
        host.Run("key Tab", Carve, "level Idle");
        Assert.Equal("OUTWARDE OEA", host.Own("Write3").Single().Text);
    }

    [Fact] // job 4
    public void SetsTheLook()
    {
        host.Fresh("Look4");
        // Dragging the size slider fully right gives the maximum of 3.
        host.Run("key F6", "drag 158 598 404 598", "click Right", "click Vertical", "click Look", "wheel -100",
            "click Fire", "click Pulse", "click Cast light", "click In the air", "key Tab", Carve, "level Idle");
        var ins = host.Own("Look4").Single();
        var s = ins.Style;
        Assert.Equal((3f, Align.Right, true, new Color(1f, 0.42f, 0.08f), 4f, true, true, false),
            (s.Size, s.Align, s.Vertical, s.Color, s.Brightness, s.Pulse, s.Light, ins.OnSurface));
        // Placement in the air puts the carving 3 m from the eye at (0, 1.6, 0).
        Assert.Equal(3f, Vector3.Distance(new Vector3(0f, 1.6f, 0f), ins.Position), 3); // in the air, 3 m from the eye
    }

    [Fact] // job 5
    public void PlacesAndCarves()
    {
        host.Fresh("Carve5");
        var placing = host.Run("key F6", "key Tab", "screen");
        Assert.Contains("'Carving' label", placing);
        // While placing, the window is hidden and only the Carving label stays.
        Assert.DoesNotContain("window (", placing);
        Assert.Contains("game: Player casts", host.Run(Carve));
        var shown = host.Run("screen");
        Assert.Contains("'Carving' label", shown);
        // The carving gets a 12-character id and sits on the wall at crosshair height. The default
        // text builds a mesh of 175 vertices.
        Assert.Matches(@"mesh RunicInscription_\w{12} at \(0\.00, 1\.72, 15\.00\), 175 vertices", Assert.Single(HostFixture.Carvings(shown)));
        Assert.Single(host.Own("Carve5"));
        // Clicking a carving with button 1 picks it and brings the window back.
        Assert.Contains("window (", host.Run("click 960 367 1", "screen"));
        host.Run("config General Back To The Window After Carving true", "key Tab", "look 20 10", Carve);
        // With the setting on, the window returns after carving. It is switched off again so later
        // tests are unaffected.
        Assert.Contains("window (", host.Run("screen", "config General Back To The Window After Carving false", "level Idle"));
        Assert.Equal(2, host.Own("Carve5").Count);
    }

    [Fact] // job 6
    public void TurnsAndSizes()
    {
        host.Fresh("Turn6");
        // Each wheel gesture is made twice, once on the wall and once after the click at (1200,
        // 500). The checks expect two steps each: 30° about z, 0.35 × 1.1², and an air distance of
        // 3.5.
        host.Run("key F6", "key Tab", "wheel 1", "wheel 1 LeftShift", "wheel 1 LeftControl",
            "key Tab", "click 1200 500", "wheel 1", "wheel 1 LeftShift", "wheel 1 LeftControl", "key Tab", Carve, "level Idle");
        var ins = host.Own("Turn6").Single();
        Assert.Equal(0f, Quaternion.Angle(Quaternion.Euler(0f, 0f, 30f), ins.Rotation), 2);
        Assert.Equal(0.35f * 1.1f * 1.1f, ins.Style.Size, 4);
        Assert.Equal(3.5f, RuneWindow.Instance.AirDistance);
    }

    [Fact] // job 7
    public void PicksMovesAndErases()
    {
        host.Fresh("Pick7");
        var picked = host.Run("key F6", "key Tab", Carve, "key Tab", "click 960 367 1", "click Look", "wheel -100", "screen");
        Assert.Contains("'> OUTWARD' button", picked);
        // Move relocates the picked carving to the new crosshair point, 20° to the side.
        host.Run("click Move", "look 20 10", Carve, "frames 80", "click Done");
        Assert.True(host.Own("Pick7").Single().Position.x > 5f);
        var view = InscriptionStore.Views.Single();
        var glow = view.Data.Style.Color * view.Data.Style.Brightness;
        glow.a = 1f;
        // After Done, the emission colour is back to colour times brightness with alpha 1.
        Assert.Equal(glow, view.GetComponent<MeshRenderer>().sharedMaterial.GetColor("_EmissionColor")); // no blink left
        host.Run("click 960 367 1");
        Assert.Empty(HostFixture.Carvings(host.Run("click Delete", "screen", "level Idle")));
        Assert.Empty(host.Own("Pick7"));
    }

    [Fact] // job 8
    public void UndoesTheLastCarving()
    {
        host.Fresh("Undo8");
        // Ctrl+Z removes only the second carving, leaving the first at x = 0.
        host.Run("key F6", "key Tab", Carve, "look 20 10", Carve, "key LeftControl Z");
        Assert.Equal(0f, host.Own("Undo8").Single().Position.x, 2);
        host.Run("key Tab", "click Undo last", "level Idle");
        Assert.Empty(host.Own("Undo8"));
    }

    [Fact]
    public void SaysWhyNothingIsCarved()
    {
        host.Fresh("Nothing");
        // Each failed action must print its reason.
        Assert.Contains("Nothing to undo.", host.Run("key F6", "key LeftControl Z", "screen"));
        Assert.Contains("No surface there (or too far).", host.Run("key Tab", "look 0 -60", Carve, "screen"));
        // " !" normalizes to a single space, so there is nothing to carve.
        RuneWindow.Instance.RawText = " !";
        Assert.Contains("Nothing to carve: type a text first.", host.Run("look 0 10", Carve, "screen", "level Idle"));
        Assert.Empty(host.Own("Nothing"));
    }

    [Fact]
    public void SavesALiveEditASecondAfterTheLastChange()
    {
        host.Fresh("Live");
        // The slider moves to 3, and then, 30 frames later, to its middle. The middle is 1.525,
        // which puts the low end of the slider at 0.05.
        host.Run("key F6", "key Tab", Carve, "key Tab", "click 960 367 1", "drag 158 598 404 598", "frames 30", "drag 158 598 281 598", "frames 40");
        // 40 frames after the last change, nothing is saved yet.
        Assert.Equal(0.35f, host.Own("Live").Single().Style.Size);
        host.Run("frames 25");
        // After 25 more frames, 65 in all since the last change, the middle value is stored.
        Assert.Equal(1.525f, host.Own("Live").Single().Style.Size, 3);
        host.Run("level Idle");
    }

    [Fact]
    public void BlocksTheGamesControlsByMode()
    {
        host.Fresh("Input");
        string Game(string printed) => string.Join(",", printed.Split('\n').Where(l => l.StartsWith("game: ")).Select(l => l[6..].Trim()));
        const string keys = "key Space E LeftShift LeftAlt";
        // With the window closed, every key reaches the game.
        Assert.Equal("Jump,Interact,Sprint,DodgeButtonDown,MenuCancelSystem", Game(host.Run(keys + " Escape")));
        // With the window open, no key reaches the game.
        Assert.Equal("", Game(host.Run("key F6", keys)));
        // While placing, only sprint and dodge pass. Space, E and Escape are kept back.
        Assert.Equal("Sprint,DodgeButtonDown", Game(host.Run("key Tab", keys + " Escape")));
        host.Run("level Idle");
    }
}
