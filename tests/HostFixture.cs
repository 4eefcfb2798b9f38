using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using RunicInscriptions;
using Xunit;

namespace RunicInscriptions.Tests;

/// <summary>The start's host, in this process, in a temporary game folder; driven by input lines.</summary>
public sealed class HostFixture : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "runes-tests-" + Guid.NewGuid().ToString("N"));
    readonly StringWriter output = new StringWriter();
    readonly TextWriter console = Console.Out;
    public readonly Host Host;
    public readonly string Started;

    public HostFixture()
    {
        Console.SetOut(output);
        Host = Host.Start(new[] { "--root", Root });
        Started = Take();
    }

    string Take()
    {
        var s = output.ToString();
        output.GetStringBuilder().Clear();
        return s;
    }

    /// <summary>Runs the lines, one frame each, and returns what they printed.</summary>
    public string Run(params string[] lines)
    {
        foreach (var line in lines) Host.Line(line);
        return Take();
    }

    /// <summary>A fresh level named scene, the character at the origin looking at the north wall, the window as new.</summary>
    public void Fresh(string scene)
    {
        if (Plugin.LocalCharacter().Name != "Player") Run("character Player");
        Run("menu off", "level " + scene, "goto 0 0 0", "look 0 10");
        var w = RuneWindow.Instance;
        (w.RawText, w.Style, w.OnSurface, w.Roll, w.AirDistance, w.scroll) = ("OUTWARD", new RuneStyle(), true, 0f, 3f, new UnityEngine.Vector2());
    }

    /// <summary>Player's saved inscriptions of a scene.</summary>
    public List<Inscription> Own(string scene)
    {
        var path = Path.Combine(Root, "BepInEx", "config", "RunicInscriptions", "Player.txt");
        return File.Exists(path) ? TextFormat.Read(File.ReadAllText(path)).Where(i => i.Scene == scene).ToList() : new();
    }

    /// <summary>The inscriptions a `screen` line printed (ghost left out).</summary>
    public static string[] Carvings(string printed) =>
        printed.Split('\n').Where(l => l.Contains("mesh RunicInscription_") && !l.Contains("_Ghost")).ToArray();

    /// <summary>The start as a program of its own, for what reads the command line.</summary>
    public static string Start(string input, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "Start.dll") }.Concat(args))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
        };
        using var p = Process.Start(start);
        var read = p.StandardOutput.ReadToEndAsync();
        p.StandardInput.Write(input);
        p.StandardInput.Close();
        p.WaitForExit();
        return read.Result;
    }

    public void Dispose()
    {
        Console.SetOut(console);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture> { }
