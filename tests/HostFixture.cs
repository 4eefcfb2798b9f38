using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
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
